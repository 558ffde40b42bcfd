/*
 * PDFInfo is a result holder whose setters are internal, so only code in this assembly fills it.
 * The static classes beside it hold process-wide values: PDF locations, a PIN, a path, a session
 * due time and a profile list. Any code can read or overwrite these values at any time, with no
 * locking and no reset between uses.
 */
using System;
using System.Collections.Generic;

namespace DranoTec.Helper
{
    public class PDFInfo
    {
        public string ErrCode { get; internal set; }
        public string ErrMsg { get; internal set; }

        public List<string> SaveLoc { get; internal set; }

        public Dictionary<string, string> SignedHash { get; internal set; }

        public string PvtKeyAlgo { get; internal set; }

        public List<ResponseListed> PDFList { get; internal set; }

    }

    public static class GetPDFLoc
    {

        public static List<string> PdfLoc { get; set; }

    }

    public static class GetPin
    {
        private static string _pin;
        public static string Pin
        {
            get { return _pin; }
            set { _pin = value; }
        }

    }

    public static class SCPath
    {
        private static string _path;
        public static string Path
        {
            get { return _path; }
            set { _path = value; }
        }

    }


    public static class GetSessionDue
    {
        /// <summary>
        /// Until it is assigned, this is the DateTime default, DateTime.MinValue.
        /// </summary>
        private static DateTime _sessiondue;
        public static DateTime Session
        {
            get { return _sessiondue; }
            set { _sessiondue = value; }
        }
    }

    public static class UserProfile
    {
        /// <summary>
        /// This is null until it is assigned, so readers must check for null before use.
        /// </summary>
        private static List<string> _scprof;
        public static List<string> SCProfile
        {
            get { return _scprof; }
            set { _scprof = value; }
        }
    }
}
