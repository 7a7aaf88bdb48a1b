/*
 * Plain property-only data classes with no logic of their own. The rule tester serializes a Mail
 * to JSON with Newtonsoft, passes it to ExSign.SignatureEx, and reads the JSON reply back as a
 * SigEx. Sig holds separate HTML, RTF and text forms of the signature and disclaimer, while SigEx
 * holds a single string of each. Sig, SigEx and SentMsgData each carry a list of Guidpathlist
 * entries, each pairing a Guid string with a Location string.
 */
using System;
using System.Collections.Generic;

namespace ExSignLib
{
    public class Mail
    {
        public bool Testing { get; set; }
        /// <summary>
        /// The rule tester sends the same Mail with values 0, 1 and 2 and reads the replies as its
        /// text, HTML and RTF results, in that order.
        /// </summary>
        public int SignatureType { get; set; }
        public string MsgId { get; set; }
        public string Sender { get; set; }
        public List<string> Recipient { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
        public string MessageType { get; set; }
        public DateTime Timings { get; set; }
    }

    public class Sig
    {
        public bool SigApplied { get; set; }
        public string Html { get; set; }
        public string Rtf { get; set; }
        public string Txt { get; set; }

        public bool DisApplied { get; set; }
        public string Dis_Html { get; set; }
        public string Dis_Rtf { get; set; }
        public string Dis_Txt { get; set; }
        public bool ImageApplied { get; set; }
        public List<Guidpathlist> ImageList { get; set; }
    }

    public class SigEx
    {
        public bool SigApplied { get; set; }
        public string Signature { get; set; }
        public bool DisApplied { get; set; }
        public string Disclaimer { get; set; }
        public bool ImageApplied { get; set; }
        public List<Guidpathlist> ImageList { get; set; }
    }

    public class Guidpathlist
    {
        public string Guid { get; set; }
        public string Location { get; set; }
    }

    public class SentMsgData
    {
        public string MsgId { get; set; }
        public string SignatureApplied { get; set; }
        public string DisclaimerApplied { get; set; }
        public int SignatureType { get; set; }
        public DateTime TimeApplied { get; set; }
        public string EmailSender { get; set; }
        public List<Guidpathlist> ImageList { get; set; }
    }
}
