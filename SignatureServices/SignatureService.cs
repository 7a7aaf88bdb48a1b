/*
 * Implements the WCF signature service. It resolves the caller's user name and e-mail address,
 * gets matching signatures and images from the signature library, and decides whether to hand them
 * out under a licensed mailbox limit. The licensed number comes from a COM licensing object, and
 * the number of recorded mailboxes comes from database_con, whose CheckMailBox also records each
 * mailbox served. The flags SigApplied and ImageApplied are only ever set to true and, like
 * LimitReached and useremail, live on the service instance between calls.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using System.Runtime.Serialization;
using System.ServiceModel;
using ExSignService.Classes;
using ExSignLib;
using ExSignService.Properties;
using HCAdminLib;

namespace SignatureServices
{
    /// <summary>
    /// Data contract for one signature image; GetImages fills Guid, Image and SignatureName but not
    /// Location.
    /// </summary>
    [DataContractAttribute]
    public class Guidpathlist
    {
        [DataMemberAttribute]
        public string Guid { get; set; }

        [DataMemberAttribute]
        public string Location { get; set; }

        [DataMemberAttribute]
        public byte[] Image { get; set; }

        [DataMemberAttribute]
        public string SignatureName { get; set; }
    }


    public class UserDetail
    {
        private string username;
        private string emailaddress;

        public string UserName
        {
            get { return this.username; }
            set { this.username = value; }
        }

        public string EmailAddress
        {
            get { return this.emailaddress; }
            set { this.emailaddress = value; }
        }
    }

    public class SignatureService : ISignatureService
    {
        ExSignService.Classes.database_con db = new ExSignService.Classes.database_con();
        ExSignLib.ExSign cs = new ExSignLib.ExSign();
        bool SigApplied = false;
        bool ImageApplied = false;
        /// <summary>
        /// Set by AuthenticateLimit and passed to CheckMailBox; it keeps its previous value when
        /// the recorded count exceeds the licensed number.
        /// </summary>
        bool LimitReached;
        string useremail;

        public List<Signature_List> GetSignature()
        {
            GetEmailFromAD user = new GetEmailFromAD();
            UserDetail userDetail = new UserDetail();
            List<Signature_List> sig_return = new List<Signature_List>();
            try
            {
                // Needs a Windows-authenticated caller; "DOMAIN\jdoe" becomes "jdoe". Without a
                // security context the error is swallowed and UserName stays null.
                var username = OperationContext.Current.ServiceSecurityContext.WindowsIdentity.Name;
                userDetail.UserName = username.Split('\\').Last(); 
            }
            catch (Exception) { }


            string lastUserName = userDetail.UserName;
            useremail = user.GetEmail(lastUserName);
            ExSignLib.Mail mail = new ExSignLib.Mail();
            mail.Testing = false;
            mail.UserName = userDetail.UserName;
            mail.Sender = useremail;

            try
            {
                // bool.Parse accepts only "True" or "False" (in any case) for IsDeleted; anything
                // else throws, and the call is logged and returns null.
                List<SigEx> signame = cs.SignatureEx(mail);
                foreach (ExSignLib.SigEx signatures in signame)
                {
                    sig_return.Add(new Signature_List(signatures.SigName, signatures.Signature_txt, signatures.Signature_html, bool.Parse(signatures.IsDeleted)));
                }
                if (sig_return.Count > 0)
                {
                    SigApplied = true;
                }

                // If the limit is reached, signatures are returned only for a mailbox already
                // recorded; a new one gets null and isn't recorded. Below the limit, the mailbox
                // is recorded or its count raised, and the list is returned. With nothing applied,
                // the result is null.
                if (AuthenticateLimit())
                {
                    if (SigApplied || ImageApplied)
                    {
                        if (db.CheckMailBox(useremail, LimitReached))
                        {
                            return sig_return;
                        }
                        else { return null; }
                    }
                }
                else if (SigApplied || ImageApplied)
                {
                    db.CheckMailBox(useremail, LimitReached);
                    return sig_return;
                }
                
                return null;
            }
            catch (Exception ex)
            {
                // InsertAuditLog opens its connection outside its own try, so if the audit
                // database can't be opened, the exception escapes this catch to the caller.
                AuditLogHandler.InsertAuditLog(ex);
                return null;
            }
        }

        /// <summary>
        /// Same flow as GetSignature, but it takes the address and user name the client passes
        /// instead of looking them up.
        /// </summary>
        public List<Signature_List> GetSignatureEx(string emailAddress, string userName)
        {
            GetEmailFromAD user = new GetEmailFromAD();
            UserDetail userDetail = new UserDetail();
            List<Signature_List> sig_return = new List<Signature_List>();

            try
            {
                userDetail.UserName = userName;               
            }
            catch (Exception) { }

            string lastUserName = userDetail.UserName;
            string lastUserEmail = emailAddress;
            useremail = lastUserEmail;
            ExSignLib.Mail mail = new ExSignLib.Mail();
            mail.Testing = false;
            mail.UserName = userDetail.UserName;
            mail.Sender = lastUserEmail;

            try
            {
                List<SigEx> signame = cs.SignatureEx(mail);

                foreach (ExSignLib.SigEx signatures in signame)
                {
                    sig_return.Add(new Signature_List(signatures.SigName, signatures.Signature_txt, signatures.Signature_html, bool.Parse(signatures.IsDeleted)));
                }

                if (sig_return.Count > 0)
                {
                    SigApplied = true;
                }

                if (AuthenticateLimit())
                {
                    if (SigApplied || ImageApplied)
                    {
                        if (db.CheckMailBox(useremail, LimitReached))
                        {
                            return sig_return;
                        }
                        else { return null; }
                    }
                }
                else if (SigApplied || ImageApplied)
                {
                    db.CheckMailBox(useremail, LimitReached);
                    return sig_return;
                }
                return null;
            }
            catch (Exception ex)
            {
                AuditLogHandler.InsertAuditLog(ex);
                return null;
            }
        }

        /// <summary>
        /// Copies the library's images into the contract type. A non-empty result sets
        /// ImageApplied, which later signature calls on this instance read.
        /// </summary>
        public List<Guidpathlist> GetImages()
        {
            List<Guidpathlist> guidpathlist= new List<Guidpathlist>();
            List<ExSignLib.Guidpathlist> image_name = cs.ImageEx();
            
            foreach (ExSignLib.Guidpathlist image in image_name)
            {
                guidpathlist.Add(new Guidpathlist() { Guid = image.Guid, Image = image.Image, SignatureName = image.SignatureName });
            }

            if (guidpathlist.Count > 0)
            {
                ImageApplied = true;
            }

            return guidpathlist;
        }


        /// <summary>
        /// Returns whether the recorded mailbox count has reached the licensed count. The licensed
        /// count stays 0 unless the COM object loads, accepts the install GUID and has migration
        /// enabled. Example: 10 licensed and 3 recorded gives false; 0 licensed and 0 recorded
        /// gives true.
        /// </summary>
        public bool AuthenticateLimit()
        {
            int exchangemailboxes = 0;
            int mailboxcount = db.CheckMailBoxCount();
            
            string refkey = "SOFTWARE\\ExSignOutlookEdition\\";
            string InstallGUID = database_con.ReadKey(refkey, "InstallGUID");
            if (InstallGUID == null)
            {
                var value = new Guid();
                InstallGUID = value.ToString();
                string Key = "SOFTWARE\\ExSignOutlookEdition\\";
                database_con.Write_reg(Key, "InstallGUID", InstallGUID);
            }
            Licensing iHcl;

            try
            {
                // Creates the licensing COM object from its class ID; if it isn't registered or
                // any call fails, the catch leaves exchangemailboxes at 0.
                Type IHclType = Type.GetTypeFromCLSID(new Guid("A5EF13B3-FE8D-4D37-A495-DFF3915C4416"));
                iHcl = (Licensing)Activator.CreateInstance(IHclType);

                if (Convert.ToBoolean(iHcl.CheckLicenseKey(InstallGUID)))
                {
                    bool IsDemoLicense = Convert.ToBoolean(iHcl.IsDemoLicense);
                    bool IsDemoExpired = Convert.ToBoolean(iHcl.IsDemoExpired);
                    int DemoDaysLeft = iHcl.DemoExpiredRemainingDays;
                    bool IsLocallyActivated = Convert.ToBoolean(iHcl.IsLocallyActivated);
                    if (Convert.ToBoolean(iHcl.IsMigrationEnabled))
                    {
                        exchangemailboxes = iHcl.ExchangeMailboxes;
                    }
                }
            }
            catch { }

            if (mailboxcount == exchangemailboxes)
            {
                LimitReached = true;

            }
            else if (mailboxcount < exchangemailboxes)
            {
                LimitReached = false;
            }

            return LimitReached;
        }


        /// <summary>
        /// Always returns true, so a client can check that the endpoint answers.
        /// </summary>
        public bool Connect()
        {
            return true;
        }


    }
}
