/*
 * Shapes of a signing request: a user, a list of PDFs each identified by a reference and its hash,
 * and type, stage, PIN, OU and encrypted certificate PIN strings, all publicly settable.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DranoTec.Helper
{
    public class RequestSign
    {
        public string UserId { get; set; }

        public List<Listed> PDFList { get; set; }

        public string Type { get; set; }

        public string Stage { get; set; }

        public string Pin { get; set; }


        public string OU { get; set; }

        public string EncryptedCertPin { get; set; }
    }


    public class Listed
    {
        public string PdfRef { get; set; }
        public string PdfHash { get; set; }
    }
}
