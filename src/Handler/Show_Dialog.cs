/*
 * Shows a blocking macOS alert that asks for a PIN in a text field, then reports which button was
 * pressed as an already-completed task. The typed text is only logged by its length, and the
 * returned value carries the button choice alone.
 */
using System;
using System.Threading.Tasks;
using AppKit;
using CoreGraphics;
using Foundation;


namespace DranoTec.Handler
{
	public class Show_Dialog
	{
        public Show_Dialog()
        {
        }

        public enum MessageResult
        {
            NONE, OK, CANCEL, ABORT, RETRY, IGNORE, YES, NO, PIN
        }

        /// <summary>
        /// RunModal blocks the calling thread until the alert closes, so the task is already
        /// complete and awaiting it never waits.
        /// </summary>
        public Task<MessageResult> getPin(string Title, string Message)
        {

            var tcs = new TaskCompletionSource<MessageResult>();

            //Needed for the pin input box for SmartCard/HSM
            var pin_input = new NSTextField(new CGRect(0, 0,300, 20));

            var alert = new NSAlert
            {
                AlertStyle = NSAlertStyle.Informational,
                InformativeText = Message,
                MessageText = Title
            };

            alert.AddButton("Ok");
            alert.AddButton("Cancel");
            alert.AddButton("Maybe");

            alert.ShowsSuppressionButton = true;

            alert.AccessoryView = pin_input;

            alert.Layout();

            var result = alert.RunModal();

            Console.WriteLine("Alert Result: {0}, Suppress: {1}", result, alert.SuppressionButton.State == NSCellStateValue.On);
            Console.WriteLine("Alert Get Pin length: {0}", pin_input.StringValue.Length);

            // The first button maps to OK and the second to CANCEL. The third button and any other
            // return code give NONE.
            switch (result)
            {
                case (int)NSAlertButtonReturn.First:
                    tcs.SetResult(MessageResult.OK);
                    break;
                case (int)NSAlertButtonReturn.Second:
                    tcs.SetResult(MessageResult.CANCEL);
                    break;
                default:
                    tcs.SetResult(MessageResult.NONE);
                    break;
            }

            return tcs.Task;
        }

    }
}
