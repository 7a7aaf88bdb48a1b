/*
 * Carries one signature to service clients: its name, plain-text and HTML bodies, and a deleted
 * flag. It has no data contract attributes, so DataContractSerializer relies on the public
 * parameterless constructor and the public read/write properties to handle it.
 */
namespace SignatureServices
{
    public class Signature_List
    {
        string sig_name;
        string signature_txt;
        string signature_html;
        bool isDeleted;

        public Signature_List() { }

        /// <summary>
        /// Copies the four values as given; null strings are kept.
        /// </summary>
        public Signature_List(string sig_name, string signature_txt, string signature_html, bool isDeleted)
        {
            this.sig_name = sig_name;
            this.signature_txt = signature_txt;
            this.signature_html = signature_html;
            this.isDeleted = isDeleted;
        }

        
        public string Sig_Name
        {
            get { return sig_name; }
            set { sig_name = value; }
        }

        public string Signature_txt
        {
            get { return signature_txt; }
            set { signature_txt = value; }
        }

        public string Signature_html
        {
            get { return signature_html; }
            set { signature_html = value; }
        }

        public bool IsDeleted
        {
            get { return isDeleted; }
            set { isDeleted = value; }
        }
    }
}
