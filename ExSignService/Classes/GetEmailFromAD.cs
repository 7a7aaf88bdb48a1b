/*
 * Finds a user's e-mail address in Active Directory by logon name. The domain and a service
 * account come from the registry, with the account's password stored encrypted and decrypted using
 * the account name as salt. A single search by sAMAccountName is run, and only the mail attribute
 * of the first match is kept. Any failure along the way makes the method return null.
 */
using System;
using System.DirectoryServices;
using ExSignService.Classes;
using ExSignLib;
using SignatureServices;

namespace ExSignService.Classes
{
    class GetEmailFromAD 
    {

        public string GetEmail(string username)
        {
            // Used only to carry the result; EmailAddress stays null unless a mail value is found.
            UserDetail userDetail = new UserDetail();

            string refkey = "SOFTWARE\\ExSignOutlookEdition\\";
            string registryDomain = AuditLogHandler.ReadKey(refkey, "Domain");
            string registryUserName = AuditLogHandler.ReadKey(refkey, "Username");
            // The password was encrypted with the account name as salt, so both registry values
            // must be changed together; if decryption fails, DecStr passes on an empty password.
            string registryUserPass = AuditLogHandler.DecStr(AuditLogHandler.ReadKey(refkey, "Password"), registryUserName);



            string[] dirArry = { registryDomain, registryUserName, registryUserPass };

            // Secure, Signing and Sealing request Windows (Negotiate) authentication with signed
            // and encrypted traffic. Creating the entry does not contact the server yet.
            DirectoryEntry de = new DirectoryEntry(string.Format("LDAP://{0}", dirArry.GetValue(0).ToString()),
                        dirArry.GetValue(1).ToString(),
                        dirArry.GetValue(2).ToString(),
                        (AuthenticationTypes.Secure | AuthenticationTypes.Signing | AuthenticationTypes.Sealing));

            if (de != null)
            {
                try
                {
                    // Reading Name forces the bind, so a wrong domain or credential throws here
                    // and is caught by the outer catch.
                    string de_Name = de.Name;

                    // username is the bare logon name, e.g. "jdoe", giving
                    // "(SAMAccountName=jdoe)".
                    string filter = string.Format("(SAMAccountName={0})", username);
                    // Maps signature placeholder tokens to directory attribute names. The three
                    // web page rows cover the brace form and both URL-encoded brace forms. Only
                    // the {Email} row changes the result here.
                    string[,] arrayhashtable_abToDS = {
                          // Kontakt categories:
                          {"{FirstName}", "givenName"},
                          {"{LastName}", "sn"},
                          {"{Initials}", "initials"},
                          {"{DisplayName}", "displayName"},
                          {"{Office}", "physicalDeliveryOfficeName"},
                          {"{TelephoneWork}", "telephoneNumber"},
                          {"{Email}", "mail"},
                          {"{SAMAccountName}", "SAMAccountName"},
                          {"{WebPage}", "wWWHomePage"},
                          {"%7bWebPage%7d", "wWWHomePage"},
                          {"%7BWebPage%7D", "wWWHomePage"},
                          {"{Street}", "street"},
                          {"{POBox}", "postOfficeBox"},
                          {"{City}", "l"},
                          {"{State}", "st"},
                          {"{PostalCode}", "postalCode"},
                          {"{Country}", "c"},
                          {"{TelephoneHome}", "homePhone"},
                          {"{Pager}", "pager"},
                          {"{Mobile}", "mobile"},
                          {"{Fax}", "facsimileTelephoneNumber"},
                          {"{IPPhone}", "ipPhone"},
                          {"{JobTitle}", "title"},
                          {"{Department}", "department"},
                          {"{Company}", "company"},
                          {"{ThumbnailPhoto}", "thumbnailPhoto"}
                      };
                    // Attributes the server is asked to return; the search can only yield an
                    // address while "mail" is in this list.
                    string[] arrProperties = { "givenName", "sn", "initials", "displayName", "physicalDeliveryOfficeName", "telephoneNumber", "mail", "SAMAccountName", "wWWHomePage", "street", "postOfficeBox", "l", "st", "postalCode", "c", "pager", "mobile", "facsimileTelephoneNumber", "ipPhone", "title", "department", "company", "homePhone", "thumbnailPhoto" };
                    // filter is never empty, so this always builds the combined form, e.g.
                    // "(&(objectClass=user)(SAMAccountName=jdoe))".
                    String dsFilter = string.IsNullOrEmpty(filter) ? "(objectClass=user)" : "(&(objectClass=user)" + filter + ")";
                    System.DirectoryServices.DirectorySearcher dsSearcher = new System.DirectoryServices.DirectorySearcher(de);
                    string useremail = ""; ;



                    try
                    {
                        dsSearcher.Filter = dsFilter;
                        foreach (string strPropertie in arrProperties)
                        {
                            dsSearcher.PropertiesToLoad.Add(strPropertie);
                        }
                        // FindOne returns the first matching entry, or null when none matches.
                        System.DirectoryServices.SearchResult adresA = dsSearcher.FindOne();
                        if (adresA != null)
                        {
                            for (int j = 0; j < arrayhashtable_abToDS.GetLength(0); j++)
                            {
                                var f = arrayhashtable_abToDS.GetValue(j, 0).ToString();
                                // Strips the braces, so "{Email}" becomes "Email"; the URL-encoded
                                // rows keep their text unchanged.
                                string name = f.Replace("{", "");
                                name = name.Replace("}", "");

                                string strLog = string.Empty;
                                // Each attribute is used only if it was returned, has at least one
                                // value and its first value isn't null; absent attributes are
                                // skipped.
                                if (adresA.Properties[arrayhashtable_abToDS[j, 1]] != null)
                                {
                                    if (adresA.Properties[arrayhashtable_abToDS[j, 1]].Count > 0)
                                    {
                                        if (adresA.Properties[arrayhashtable_abToDS[j, 1]][0] != null)
                                        {

                                            if (name == "Email")
                                            {

                                                useremail = adresA.Properties[arrayhashtable_abToDS[j, 1]][0].ToString();
                                                userDetail.EmailAddress = useremail;
                                                
                                            }
                                            else
                                            {
                                                adresA.Properties[arrayhashtable_abToDS[j, 1]][0].ToString();
                                            }


                                        }
                                    }
                                }
                            }
                        }
                    }


                    finally
                    {
                        // Runs whether or not FindOne throws; a thrown error still reaches the
                        // outer catch after disposal.
                        if (dsSearcher != null)
                            ((IDisposable)dsSearcher).Dispose();
                    }


                }
                catch (Exception) 
                { }
            }
            // Null when the bind, search or lookup failed, or when the user has no mail attribute.
            return userDetail.EmailAddress;
        }


    }
}
