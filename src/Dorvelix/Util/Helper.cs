/*
 * Provides static helpers for an Outlook add-in. They find or create a sibling folder of the
 * default Outbox, find a mail item there by a custom stamp property, read and write yes/no user
 * properties on mail items, read Office version and attachment-size registry values, and turn
 * Exchange addresses into SMTP addresses. Outlook calls hand back COM objects, and the methods
 * pair them with ComRelease, so a folder or item that is returned becomes the caller's to release.
 * Most methods catch exceptions, log them through log and return null, false, an empty string or a
 * fallback number instead of throwing. The SMTP lookup goes lower: GetAddrBook opens an extended
 * MAPI session and address book through the nested MAPI imports, and GetSMTPAddress builds a
 * one-row address list in unmanaged memory, resolves it and reads the proxy addresses of the
 * matched entry.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Office.Interop.Outlook;
using Microsoft.Win32;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace Dorvelix.Util
{
    /// <summary>
    /// Static, as the MailItem extension methods further down require.
    /// </summary>
    public static class Helper
    {
        /// <summary>
        /// Returns the default Outlook drafts folder.
        /// Caller is responsible for calling Helper.ComRelease(...) on the returned MAPIFolder.
        /// </summary>
        /// <param name="outlookApp"></param>
        /// <returns></returns>
        public static Outlook.MAPIFolder GetDefaultDraftItemsFolder(Outlook._Application outlookApp)
        {
            // Stays null when GetNamespace returns null or any call throws, so callers must check
            // for null before using the result.
            Outlook.MAPIFolder retval = null;
            try
            {
                Outlook.NameSpace ns = outlookApp.GetNamespace("MAPI");
                if (ns != null)
                {
                    retval = ns.GetDefaultFolder(Outlook.OlDefaultFolders.olFolderDrafts);
                    // The namespace is only needed to reach the default folder and is released at
                    // once; the drafts folder itself is handed back unreleased.
                    ComRelease(ns);
                }
            }
            catch (System.Exception)
            {
            }
            return retval;
        }

        /// <summary>
        /// Returns the reference count left after the release, as given by
        /// Marshal.ReleaseComObject, or -1 when o is null, is not a COM object, or the release
        /// throws. A count of 0 means the runtime wrapper has let go of the object, and any later
        /// use of that wrapper throws, so callers must not touch an object after passing it here.
        /// </summary>
        public static int ComRelease(object o)
        {
            try
            {
                if (o != null && Marshal.IsComObject(o))
                {
                    return Marshal.ReleaseComObject(o);
                }
            }
            catch (System.Exception ex)
            {
                // The type name is logged when o is not null, so a failing release can be traced
                // to its object.
                log.WriteLine(string.Format("Error when releasing object: {0}. Error: {1}", o != null ? o.GetType().ToString() : "NULL", ex));
            }

            return -1;
        }

        /// <summary>
        /// Opens the "Dorvelix Outbox" folder, creating it if it is not found.
        /// </summary>
        /// <param name="outlookApp"></param>
        /// <returns></returns>
        public static Outlook.MAPIFolder GetDorveLixOutbox(Outlook._Application outlookApp)
        {
            // Any exception that escapes the inner blocks, such as a failed folder creation, ends
            // in the outer catch and yields null.
            try
            {
                bool found = false;

                Outlook.NameSpace ns = null;
                Outlook.MAPIFolder outboxParent = null;
                Outlook.MAPIFolder outbox = null;
                Outlook.MAPIFolder selectedFolder = null;

                ns = outlookApp.GetNamespace("MAPI");
                //Retrieve the Outbox folder
                outbox = ns.GetDefaultFolder(Outlook.OlDefaultFolders.olFolderOutbox);
                // The search runs in the folder that holds the default Outbox, so the target
                // folder is a sibling of the Outbox and not a child of it.
                outboxParent = (Outlook.MAPIFolder)outbox.Parent;
                // This value is always overwritten by the loop or by the creation step, so the
                // object is released at once.
                selectedFolder = ns.GetDefaultFolder(Outlook.OlDefaultFolders.olFolderOutbox);
                ComRelease(selectedFolder);

                try
                {
                    //Iterate through the Folders collection of the parent folder
                    for (var i = 1; i <= outboxParent.Folders.Count; i++)
                    {
                        selectedFolder = outboxParent.Folders[i];
                        // The string == comparison is ordinal and case-sensitive, so only a folder
                        // named exactly this way matches.
                        if (selectedFolder.Name == "Dorvelix Outbox")
                        {
                            // On a match the folder is not released and stays in selectedFolder,
                            // which becomes the return value.
                            found = true;
                            break;
                        }
                        // Each folder that does not match is released and cleared, so if the loop
                        // ends without a match, selectedFolder holds nothing stale.
                        if (selectedFolder != null) ComRelease(selectedFolder);
                        selectedFolder = null;
                    }
                }
                catch (System.Exception e)
                {
                    // A failure while scanning is logged but not rethrown; found is then still
                    // false unless the match was already seen, and the method goes on to the
                    // creation step.
                    log.WriteLine(e.ToString());
                }

                //Create the new folder if not found
                if (!found)
                {
                    // Passing olFolderInbox as the folder type makes the new folder one that holds
                    // mail items.
                    selectedFolder = outboxParent.Folders.Add("Dorvelix Outbox", Outlook.OlDefaultFolders.olFolderInbox);
                }

                try
                {
                    // Only the objects used for the search are released; selectedFolder goes to
                    // the caller, who must release it.
                    if (outbox != null) ComRelease(outbox);
                    if (outboxParent != null) ComRelease(outboxParent);
                    if (ns != null) ComRelease(ns);
                }
                catch (System.Exception e)
                {
                    log.WriteLine(e.ToString());
                }

                return selectedFolder;
            }
            catch (System.Exception ex)
            {
                // Here log.Write is given the exception object itself, unlike the string-based
                // WriteLine calls elsewhere.
                log.Write(ex);
                return null;
            }
        }

        public static string GetUniqueFileNameInFolder(string folder, string filename)
        {
            // A trailing backslash is added before joining, so folder "C:\Temp" with filename
            // "a.txt" gives "C:\Temp\a.txt"; null is returned when the folder does not exist.
            if (!folder.EndsWith(@"\")) folder += @"\";

            if (!Directory.Exists(folder))
            {
                return null;
            }

            return folder + filename;
        }

        public static string GetRelativePath(string file, string relativeTo)
        {
            // Both paths become absolute URIs and Uri.MakeRelativeUri computes the relative form;
            // a path that is not absolute makes the Uri constructor throw UriFormatException.
            Uri url = new Uri(file);

            // The trailing separator makes relativeTo count as a folder. For file
            // C:\Docs\Sub\x.txt and relativeTo C:\Docs the result is Sub\x.txt; without the
            // separator, Docs would be taken as a file name and the result would be
            // Docs\Sub\x.txt.
            if (!relativeTo.EndsWith(Path.DirectorySeparatorChar.ToString())) { relativeTo += Path.DirectorySeparatorChar; }
            Uri folderUri = new Uri(relativeTo);

            // MakeRelativeUri gives forward slashes and percent-escapes characters such as spaces;
            // Replace turns the slashes into the platform separator and UnescapeDataString turns
            // "%20" back into a space.
            return Uri.UnescapeDataString(folderUri.MakeRelativeUri(url).ToString().Replace('/', Path.DirectorySeparatorChar));
        }

        internal static MailItem GetMailItemFromStamp(Microsoft.Office.Interop.Outlook._Application outlookApp, string stamp)
        {
            // Scans the folder from GetDorveLixOutbox for the first mail item whose custom
            // "DorveLixStamp" property equals stamp and returns it unreleased, for the caller to
            // release. Null comes back when the folder cannot be opened, nothing matches, or the
            // scan throws.
            MAPIFolder selectedFolder = Helper.GetDorveLixOutbox(outlookApp);
            MailItem item = null;
            if (selectedFolder == null) return null;
            
            // Count is read once, before the loop.
            int itemCount = selectedFolder.Items.Count;
            log.WriteLine("Found " + itemCount + " mail items in " + selectedFolder.Name + ". Looking for stamp: " + stamp);
            try
            {
                for (int i = 1; i <= itemCount; i++)
                {
                    // Items that are not MailItem objects cast to null and are passed over.
                    item = selectedFolder.Items[i] as MailItem;

                    if (item != null)
                    {
                        // check for an existing folder with the same stamp.
                        UserProperties itemUserProps = item.UserProperties;
                        // The true argument makes Find look among the item's custom properties.
                        UserProperty itemUserProp = itemUserProps.Find("DorveLixStamp", true);
                        if (itemUserProp != null)
                        {
                            // The null-conditional keeps an empty Value from throwing; itemStamp
                            // is then null, which equals only a null stamp.
                            string itemStamp = itemUserProp.Value?.ToString();
                            if (itemStamp == stamp)
                            {
                                log.WriteLine("Item with subject \"" + item.Subject + "\" found. Correct Stamp found: " + itemStamp);
                                // Leaving the loop here keeps item set, so the matching item is
                                // the one returned.
                                break;
                            }
                            log.WriteLine("Item with subject \"" + item.Subject + "\" found. Stamp does not match: " + itemStamp);
                        }
                        log.WriteLine("Item with subject \"" + item.Subject + "\" found. No stamp found!");
                        // A non-matching item is released together with its property objects, and
                        // item is cleared, so a scan that finds nothing returns null.
                        ComRelease(item);
                        ComRelease(itemUserProp);
                        ComRelease(itemUserProps);
                        item = null;
                    }
                }
            }
            catch (System.Exception ex)
            {
                log.Write(ex);
                // The item that failed is no match.
                ComRelease(item);
                item = null;
            }
            finally
            {
                // The folder is released on every path: after the loop, after a match and after a
                // failure.
                ComRelease(selectedFolder);
            }
            return item;
        }

        /// <summary>
        /// Returns true only when the item's parent folder has the same display name and store ID
        /// as folder. Any failure is logged and gives false.
        /// </summary>
        public static bool IsItemInFolder(MAPIFolder folder, MailItem item)
        {
            bool retvalue = false;

            try
            {
                // The as-cast gives null for a parent of another kind; the comparison below then
                // throws NullReferenceException, which the catch turns into false.
                MAPIFolder itemFolder = item.Parent as MAPIFolder;

                // Folders are compared by display name and store, so folders with the same name in
                // different stores differ.
                if (folder.Name == itemFolder.Name && folder.StoreID == itemFolder.StoreID)
                {
                    retvalue = true;
                }
                // Only the parent fetched here is released; folder and item belong to the caller.
                ComRelease(itemFolder);
            }
            catch (System.Exception ex)
            {
                log.Write(ex);
            }

            return retvalue;
        }

        /// <summary>
        /// Reads the ProgID stored as the default value of
        /// HKEY_CLASSES_ROOT\Outlook.Application\CurVer and returns the number after its last
        /// period, so "Outlook.Application.16" gives 16. A missing key, text without a period or
        /// text that is not a number all end at the fallback 9.
        /// </summary>
        public static int GetOfficeVersion()
        {
            RegistryKey key = null;
            try
            {
                key = Registry.ClassesRoot.OpenSubKey(@"Outlook.Application\CurVer", false);
                if (key != null)
                {
                    // The second argument to GetValue is used when the key has no default value,
                    // and it parses to 9.
                    string officeVersion = key.GetValue("", "Outlook.Application.9").ToString();

                    key.Close();

                    int lastPeriod = officeVersion.LastIndexOf(".");
                    if (lastPeriod >= 0)
                    {
                        // Remove(0, lastPeriod + 1) drops everything up to and including the last
                        // period: for "Outlook.Application.15", lastPeriod is 19 and "15" remains.
                        officeVersion = officeVersion.Remove(0, lastPeriod + 1);

                        // Convert.ToInt32 throws FormatException on text that is not digits; the
                        // catch then runs and the method falls through to 9.
                        return Convert.ToInt32(officeVersion);
                    }
                }
            }
            catch
            {
                // The catch closes key whenever the open succeeded, since an exception can come
                // before or after the Close above.
                if (key != null)
                    key.Close();
            }

            return 9;
        }

        public static string GetOfficeVersionName()
        {
            // Maps the number from GetOfficeVersion to a release name; a number without a case,
            // such as 13 or 16, gives "Version: " followed by the number, for example "Version:
            // 16".
            int officeVersion = GetOfficeVersion();

            switch (officeVersion)
            {
                case 9:
                    return "2000";
                case 10:
                    return "2002";
                case 11:
                    return "2003";
                case 12:
                    return "2007";
                case 14:
                    return "2010";
                case 15:
                    return "2013";
                default:
                    return "Version: " + officeVersion;
            }
        }

        /// <summary>
        /// Sets the following registry value to 0 for the Outlook User
        /// HKEY_CURRENT_USER
        /// 	Software
        /// 		Microsoft
        /// 			Office
        /// 				OLVersion
        /// 					Outlook
        /// 						Preferences
        /// 							MaximumAttachmentSize
        /// </summary>
        public static void CheckRegistry()
        {
            try
            {
                // The Office key is opened read-only, and the Preferences keys under it are opened
                // writable. If the Office key is missing, officeKey is null, the foreach throws,
                // and the catch logs the error.
                var officeKey = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Office");

                foreach (var subKeyName in officeKey.GetSubKeyNames())
                {
                    RegistryKey prefKey;
                    // Only the 14.0, 15.0 and 16.0 subkeys are handled; every other subkey name is
                    // skipped by continue.
                    switch (subKeyName)
                    {
                        case "14.0":
                            prefKey = officeKey.OpenSubKey(@"14.0\Outlook\Preferences", true);
                            break;
                        case "15.0":
                            prefKey = officeKey.OpenSubKey(@"15.0\Outlook\Preferences", true);
                            break;
                        case "16.0":
                            prefKey = officeKey.OpenSubKey(@"16.0\Outlook\Preferences", true);
                            break;
                        default:
                            continue;
                    }

                    // A version key without Outlook\Preferences gives null and is passed over.
                    if (prefKey != null)
                    {
                        if (prefKey.GetValue("MaximumAttachmentSize") == null)
                        {
                            // With RegistryValueKind.DWord the string "0" is converted to the
                            // number 0 before it is stored.
                            prefKey.SetValue("MaximumAttachmentSize", "0", RegistryValueKind.DWord);
                        }
                        else
                        {
                            // The cast expects a DWORD, which GetValue returns as an int; a value
                            // of another kind throws InvalidCastException, and the outer catch
                            // then ends the whole loop, leaving later version keys unchecked.
                            var val = (int)prefKey.GetValue("MaximumAttachmentSize");
                            // A value that already holds 0 is left as it is.
                            if (val != 0)
                            {
                                prefKey.SetValue("MaximumAttachmentSize", "0", RegistryValueKind.DWord);
                            }
                        }
                        prefKey.Close();
                    }
                }
                officeKey.Close();
            }
            catch (System.Exception ex)
            {
                log.Write(ex);
            }
        }

        /// <summary>
        /// The value is written only when no DorveLixEnforce property exists, so an existing choice
        /// on the message is kept.
        /// </summary>
        public static void AddDorvelixEnforcePropertyIfNotExists(this Outlook.MailItem mail, bool enforce)
        {
            Outlook.UserProperties mailProps = null;
            Outlook.UserProperty enforceProp = null;
            try
            {
                mailProps = mail.UserProperties;
                enforceProp = mailProps["DorveLixEnforce"];
                if (enforceProp == null)
                {
                    // SetDorvelixEnforceProperty opens and releases its own UserProperties
                    // collection, so it shares no objects with those held here.
                    SetDorvelixEnforceProperty(mail, enforce);
                }
            }
            finally
            {
                // The finally runs on every path; ComRelease accepts the null left in enforceProp
                // when the property is absent.
                ComRelease(enforceProp);
                ComRelease(mailProps);
            }
        }

        /// <summary>
        /// Adds a yes/no user property named DorveLixEnforce holding enforce; the mail item itself
        /// is not saved by this method.
        /// </summary>
        public static void SetDorvelixEnforceProperty(this Outlook.MailItem mail, bool enforce)
        {
            Outlook.UserProperties mailProps = null;
            Outlook.UserProperty enforceProp = null;
            try
            {
                mailProps = mail.UserProperties;
                enforceProp = mailProps.Add("DorveLixEnforce", Outlook.OlUserPropertyType.olYesNo);
                // The value is set on the property object returned by Add, which is released in
                // the finally right after.
                enforceProp.Value = enforce;
            }
            finally
            {
                ComRelease(enforceProp);
                ComRelease(mailProps);
            }
        }

        /// <summary>
        /// Works like SetDorvelixEnforceProperty with the DorveLixIgnore property, whose value is
        /// always true.
        /// </summary>
        public static void SetDorvelixIgnore(this Outlook.MailItem mail)
        {
            Outlook.UserProperties mailProps = null;
            Outlook.UserProperty ignoreDorvelixProp = null;
            try
            {
                mailProps = mail.UserProperties;
                ignoreDorvelixProp = mailProps.Add("DorveLixIgnore", Outlook.OlUserPropertyType.olYesNo);
                ignoreDorvelixProp.Value = true;
            }
            finally
            {
                ComRelease(ignoreDorvelixProp);
                ComRelease(mailProps);
            }
        }

        public static bool ShouldIgnoreDorvelix(this Outlook.MailItem mail)
        {
            Outlook.UserProperties mailProps = null;
            Outlook.UserProperty ignoreDorvelixProp = null;
            try
            {
                mailProps = mail.UserProperties;
                ignoreDorvelixProp = mailProps["DorveLixIgnore"];
                // A missing property makes the null-conditional give null, and a value that is not
                // a bool makes the as-cast give null; both compare unequal to true, so only a
                // stored true returns true. The result is computed before the finally releases the
                // objects.
                return ignoreDorvelixProp?.Value as bool? == true;
            }
            finally
            {
                ComRelease(ignoreDorvelixProp);
                ComRelease(mailProps);
            }
        }

        public static bool ShouldEnforceDorvelix(this Outlook.MailItem mail)
        {
            Outlook.UserProperties mailProps = null;
            Outlook.UserProperty enforceDorvelixProp = null;
            try
            {
                mailProps = mail.UserProperties;
                enforceDorvelixProp = mailProps["DorveLixEnforce"];
                // Same rule as ShouldIgnoreDorvelix: only a stored boolean true counts.
                return enforceDorvelixProp?.Value as bool? == true;
            }
            finally
            {
                ComRelease(enforceDorvelixProp);
                ComRelease(mailProps);
            }
        }

        /// <summary>
        /// Get the SMTP address of an exchange user.
        /// </summary>
        /// <param name="entry">The exchange user's address entry.</param>
        /// <returns>The SMTP address.</returns>
        public static string GetSMTPAddressViaOutlookObjectModel(Outlook.AddressEntry entry)
        {
            // A null entry skips the lookup and gives an empty string, the same result as an entry
            // with no Exchange user.
            if (entry != null)
            {
                // InvokeMember calls GetExchangeUser by name at run time on the COM object; a null
                // result means the entry has no Exchange user, and the method returns an empty
                // string.
                object exchUser = entry.GetType().InvokeMember("GetExchangeUser", BindingFlags.InvokeMethod, null, entry, new object[] { });
                if (exchUser != null)
                {
                    try
                    {
                        // PrimarySmtpAddress is read by name in the same way; the Exchange user
                        // object is released in the finally whether or not the read succeeds.
                        var res = exchUser.GetType().InvokeMember("PrimarySmtpAddress", BindingFlags.GetProperty, null, exchUser, new object[] { });
                        return res.ToString();
                    }
                    finally
                    {
                        ComRelease(exchUser);
                    }
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Get the SMTP address of an exchange user.
        /// </summary>
        /// <param name="exchangeAddress">The exchange address of the user.</param>
        /// <returns>The SMTP address of the user.</returns>
        public static String GetSMTPAddress(String exchangeAddress)
        {
            // Returns the first "SMTP:" proxy address of the entry that exchangeAddress resolves
            // to. The result is an empty string when there is no address book, the name does not
            // resolve, or no such proxy exists, and null when any step throws, including a failed
            // MAPI start-up in GetAddrBook.
            String retVal = String.Empty;

            try
            {
                IAddrBook ab = GetAddrBook();
                if (ab != null)
                {
                    try
                    {
                        IntPtr addrList = IntPtr.Zero;
                        IntPtr coll;
                        // coll is one 16-byte SPropValue: the tag at offset 0, padding at 4 and
                        // the 8-byte value at 8, matching the SPropValue struct below. It comes
                        // from MAPIAllocateBuffer so that MAPIFreeBuffer can free it later.
                        MAPI.MAPIAllocateBuffer(16, out coll);
                        // rowset is an ADRLIST with a single ADRENTRY, laid out with 4-byte
                        // pointers: cEntries at 0, ulReserved1 at 4, cValues at 8 and the
                        // property-array pointer at 12, 16 bytes in all.
                        IntPtr rowset = Marshal.AllocHGlobal(16);

                        // The only property in the entry is the ANSI display name, so ResolveName
                        // looks up exchangeAddress as a name.
                        Marshal.WriteInt32(coll, (int)MAPI.PR_DISPLAY_NAME);
                        Marshal.WriteInt32(new IntPtr(coll.ToInt32() + 4), 0);
                        addrList = Marshal.StringToHGlobalAnsi(exchangeAddress);
                        // The value slot at offset 8 of coll gets the pointer to the ANSI copy of
                        // exchangeAddress.
                        Marshal.WriteInt64(new IntPtr(coll.ToInt32() + 8), addrList.ToInt32());
                        // cEntries is 1: the list has one entry.
                        Marshal.WriteInt32(rowset, 1);
                        Marshal.WriteInt32(new IntPtr(rowset.ToInt32() + 4), 0);
                        // cValues is 1, and the next line points the entry's property array at
                        // coll.
                        Marshal.WriteInt32(new IntPtr(rowset.ToInt32() + 8), 1);
                        Marshal.WriteInt32(new IntPtr(rowset.ToInt32() + 12), coll.ToInt32());

                        try
                        {
                            // On S_OK the provider has rewritten the entry in place with the
                            // properties of the resolved recipient.
                            if (ab.ResolveName(0, MAPI.MAPI_DIALOG, null, rowset) == MAPI.S_OK)
                            {
                                SPropValue val = new SPropValue();

                                // Offset 8 now holds the entry's property count and offset 12 the
                                // property array; each SPropValue is 16 bytes, so property i sits
                                // at row + 16 * i.
                                int rows = Marshal.ReadInt32(new IntPtr(rowset.ToInt32() + 8));
                                IntPtr row = new IntPtr(Marshal.ReadInt32(new IntPtr(rowset.ToInt32() + 12)));
                                for (int i = 0; i < rows; i++)
                                {
                                    val = (SPropValue)Marshal.PtrToStructure(new IntPtr(row.ToInt32() + 16 * i), typeof(SPropValue));
                                    // Only the entry ID is used; all other returned properties are
                                    // skipped.
                                    if (val.ulPropTag == MAPI.PR_ENTRYID)
                                    {
                                        IntPtr user = IntPtr.Zero;
                                        IntPtr prop = IntPtr.Zero;
                                        UInt32 objType = 0;

                                        // For a binary property the 8-byte union holds an SBinary:
                                        // the byte count in the low 32 bits and the pointer to the
                                        // bytes in the high 32 bits, which become the first two
                                        // arguments of OpenEntry.
                                        uint low = (uint)(val.Value & 0xFFFFFFFFL);
                                        IntPtr value = new IntPtr((int)(val.Value >> 32));

                                        // A null interface pointer opens the entry through its
                                        // default interface; user comes back as a raw pointer that
                                        // the finally releases.
                                        if (ab.OpenEntry(low, value, IntPtr.Zero, 0, out objType, out user) == MAPI.S_OK)
                                        {
                                            try
                                            {
                                                // The proxy addresses come back as a multi-valued
                                                // ANSI string property held in the buffer that prop
                                                // points to.
                                                if (MAPI.HrGetOneProp(user, MAPI.PR_EMS_AB_PROXY_ADDRESSES, out prop) == MAPI.S_OK)
                                                {
                                                    SPropValue val2 = (SPropValue)Marshal.PtrToStructure(prop, typeof(SPropValue));
                                                    // The value holds an SLPSTRArray: the count in the
                                                    // low 32 bits and, in the high 32 bits, a pointer to
                                                    // an array of string pointers spaced 4 bytes apart.
                                                    int count = (int)(val2.Value & 0xFFFFFFFFL);
                                                    IntPtr addrs = new IntPtr((int)(val2.Value >> 32));
                                                    for (int j = 0; j < count; j++)
                                                    {
                                                        string proxy = Marshal.PtrToStringAnsi(new IntPtr(Marshal.ReadInt32(new IntPtr(addrs.ToInt32() + 4 * j))));
                                                        // IndexOf is case-sensitive and must return 0, so
                                                        // only an entry starting with uppercase "SMTP:"
                                                        // matches; the first such entry wins.
                                                        if (proxy.IndexOf("SMTP:") == 0)
                                                        {
                                                            // Drops the five-character "SMTP:" prefix and keeps
                                                            // the address after it.
                                                            retVal = proxy.Substring(5, proxy.Length - 5);
                                                            break;
                                                        }
                                                    }
                                                }
                                            }
                                            finally
                                            {
                                                if (prop != IntPtr.Zero)
                                                {
                                                    Marshal.Release(prop);
                                                }
                                                if (user != IntPtr.Zero)
                                                {
                                                    Marshal.Release(user);
                                                }
                                            }
                                        }
                                    }
                                }

                            }
                        }
                        finally
                        {
                            // These buffers are freed whether or not ResolveName succeeded, so an
                            // early failure does not leak the ADRLIST. The provider may have freed
                            // coll and put a new property array in the row: the row's array is freed.
                            Marshal.FreeHGlobal(addrList);
                            MAPI.MAPIFreeBuffer(new IntPtr(Marshal.ReadInt32(new IntPtr(rowset.ToInt32() + 12))));
                            Marshal.FreeHGlobal(rowset);
                        }
                    }
                    finally
                    {
                        // ab is the runtime wrapper returned by GetAddrBook; it is released once
                        // here, whatever happened above.
                        Marshal.ReleaseComObject(ab);
                    }
                }
                return retVal;
            }
            catch (System.Exception ex)
            {
                // The input address is logged so the failure can be tied to its lookup; the null
                // return lets callers tell a failure from the empty string of a lookup that found
                // nothing.
                log.WriteLine("ERROR: could not convert Exchange address to SMTP: " + exchangeAddress + "; Exception: " + ex);
                return null;
            }
        }

        /// <summary>
        /// Get the Outlook address book interface.
        /// </summary>
        /// <returns>The Outlook address book interface (IAddrBook).</returns>
        private static IAddrBook GetAddrBook()
        {
            // A failed MAPIInitialize throws ApplicationException, which GetSMTPAddress catches
            // and turns into null.
            if (MAPI.MAPIInitialize(IntPtr.Zero) == MAPI.S_OK)
            {
                IntPtr session = IntPtr.Zero;
                // The first logon tries to share a session that is already running, through
                // MAPI_ALLOW_OTHERS.
                MAPI.MAPILogonEx(0, null, null, MAPI.MAPI_EXTENDED | MAPI.MAPI_ALLOW_OTHERS, out session);

                if (session == IntPtr.Zero)
                {
                    // Only when no session came back does it start a new session on the default
                    // profile.
                    MAPI.MAPILogonEx(0, null, null, MAPI.MAPI_NEW_SESSION | MAPI.MAPI_EXTENDED | MAPI.MAPI_USE_DEFAULT, out session);
                }

                // If both logons fail, session stays zero and the method returns null.
                if (session != IntPtr.Zero)
                {
                    try
                    {
                        // GetObjectForIUnknown wraps the raw pointer in a runtime wrapper that
                        // holds its own reference, so releasing session in the finally leaves the
                        // wrapper usable.
                        object so = Marshal.GetObjectForIUnknown(session);
                        if (so != null)
                        {
                            try
                            {
                                // The as-cast queries for IMAPISession; null means the object does
                                // not offer that interface.
                                IMAPISession mapiSession = so as IMAPISession;
                                if (mapiSession != null)
                                {
                                    IntPtr adrBook = IntPtr.Zero;
                                    // AB_NO_DIALOG keeps the address book from showing UI while it
                                    // opens.
                                    mapiSession.OpenAddressBook(0, IntPtr.Zero, MAPI.AB_NO_DIALOG, out adrBook);
                                    if (adrBook != IntPtr.Zero)
                                    {
                                        try
                                        {
                                            // The wrapper takes its own reference here as well, so
                                            // the raw pointer from OpenAddressBook is released in
                                            // the finally even when the wrapper is returned; the
                                            // caller owns the returned wrapper.
                                            object abo = Marshal.GetObjectForIUnknown(adrBook);
                                            if (abo != null)
                                            {
                                                return abo as IAddrBook;
                                            }
                                        }
                                        finally
                                        {
                                            Marshal.Release(adrBook);
                                        }
                                    }
                                }
                            }
                            finally
                            {
                                // Releasing the session wrapper drops only the reference this
                                // method took.
                                Marshal.ReleaseComObject(so);
                            }
                        }
                    }
                    finally
                    {
                        Marshal.Release(session);
                    }
                }
            }
            else
            {
                throw new ApplicationException("MAPI can not be initialized.");
            }

            return null;
        }



        /// <summary>
        /// Gathers the status code, property types, property tags, logon flags and MAPI32.DLL
        /// imports used by GetAddrBook and GetSMTPAddress.
        /// </summary>
        private class MAPI
        {
            /// <summary>
            /// Success.
            /// </summary>
            public const int S_OK = 0x0;

            /// <summary>
            /// ORing MV_FLAG into a property type makes it multi-valued, as in PT_MV_TSTRING.
            /// </summary>
            public const uint MV_FLAG = 0x1000;
            public const uint PT_UNSPECIFIED = 0x0;
            public const uint PT_NULL = 1u;
            public const uint PT_I2 = 2u;
            public const uint PT_LONG = 3u;
            public const uint PT_R4 = 4u;
            public const uint PT_DOUBLE = 5u;
            public const uint PT_CURRENCY = 6u;
            public const uint PT_APPTIME = 7u;
            public const uint PT_ERROR = 10u;
            public const uint PT_BOOLEAN = 11u;
            public const uint PT_OBJECT = 13u;
            public const uint PT_I8 = 20u;
            public const uint PT_STRING8 = 30u;
            public const uint PT_UNICODE = 31u;
            public const uint PT_SYSTIME = 64u;
            public const uint PT_CLSID = 72u;
            public const uint PT_BINARY = 258u;
            /// <summary>
            /// TSTRING is built on the ANSI type PT_STRING8 here, so the proxy strings read in
            /// GetSMTPAddress are ANSI and are read with PtrToStringAnsi.
            /// </summary>
            public const uint PT_MV_TSTRING = MV_FLAG | PT_STRING8;
            /// <summary>
            /// Each tag puts the property ID in the upper 16 bits and the type in the lower 16; for
            /// PR_DISPLAY_NAME, (0x3001 &lt;&lt; 16) | 30 gives 0x3001001E.
            /// </summary>
            public const uint PR_SENDER_ADDRTYPE = PT_STRING8 | (0xC1E << 16);
            public const uint PR_SENDER_EMAIL_ADDRESS = PT_STRING8 | (0xC1F << 16);
            public const uint PR_SENDER_NAME = PT_STRING8 | (0xC1A << 16);
            public const uint PR_ADDRTYPE = PT_STRING8 | (0x3002 << 16);
            public const uint PR_ADDRTYPE_W = PT_UNICODE | (0x3002 << 16);
            public const uint PR_EMAIL_ADDRESS = PT_STRING8 | (0x3003 << 16);
            public const uint PR_EMAIL_ADDRESS_W = PT_UNICODE | (0x3003 << 16);
            public const uint PR_DISPLAY_NAME = PT_STRING8 | (0x3001 << 16);
            public const uint PR_DISPLAY_NAME_W = PT_UNICODE | (0x3001 << 16);
            public const uint PR_ENTRYID = PT_BINARY | (0xFFF << 16);
            /// <summary>
            /// The u suffix keeps 0x800F &lt;&lt; 16 unsigned; the result has its top bit set and
            /// does not fit in an int.
            /// </summary>
            public const uint PR_EMS_AB_PROXY_ADDRESSES = PT_MV_TSTRING | (0x800Fu << 16);
            public const uint PR_SMTP_ADDRESS = PT_STRING8 | (0x39FE << 16);
            public const uint PR_SMTP_ADDRESS_W = PT_UNICODE | (0x39FE << 16);

            // logon flags.
            public const uint MAPI_NEW_SESSION = 0x2;
            public const uint MAPI_FORCE_DOWNLOAD = 0x1000;
            public const uint MAPI_LOGON_UI = 0x1;
            public const uint MAPI_ALLOW_OTHERS = 0x8;
            public const uint MAPI_EXPLICIT_PROFILE = 0x10;
            public const uint MAPI_EXTENDED = 0x20;
            public const uint MAPI_SERVICE_UI_ALWAYS = 0x00002000;
            public const uint MAPI_NO_MAIL = 0x00008000;
            public const uint MAPI_USE_DEFAULT = 0x00000040;

            /// <summary>
            /// Do not prompt the user for information.
            /// </summary>
            public const uint AB_NO_DIALOG = 0x01;
            /// <summary>
            /// This bit, when masked with the value of the ulFlags parameter, indicates whether a dialog box should
            /// be displayed. If ulFlags is MAPI_DIALOG, a resolve conflicts dialog box is shown to the user, and the
            /// address book provider obtains the resolved recipient list. If this bit is not part of the ulFlags value,
            /// MAPI attempts to resolve the name without calling the underlying service provider to display a dialog box.
            /// </summary>
            public const uint MAPI_DIALOG = 0x08;

            public const string IID_IMAPIProp = "00020303-0000-0000-C000-000000000046";

            /// <summary>
            /// The entry points use decorated stdcall names, where the number after @ is the byte
            /// count of the arguments: three 4-byte arguments for HrGetOneProp give 12.
            /// </summary>
            [DllImport("MAPI32.DLL", EntryPoint = "HrGetOneProp@12", CharSet = CharSet.Ansi)]
            public static extern int HrGetOneProp(IntPtr pmp, uint ulPropTag, out IntPtr ppProp);

            [DllImport("MAPI32.DLL", EntryPoint = "MAPIAllocateBuffer@8", CharSet = CharSet.Ansi)]
            public static extern int MAPIAllocateBuffer(uint cbSize, out IntPtr lppBuffer);

            [DllImport("MAPI32.DLL", EntryPoint = "MAPIFreeBuffer@4", CharSet = CharSet.Ansi)]
            public static extern void MAPIFreeBuffer(IntPtr lpBuffer);

            [DllImport("MAPI32.DLL", EntryPoint = "MAPIInitialize@4", CharSet = CharSet.Ansi)]
            public static extern int MAPIInitialize(IntPtr lpMapiInit);

            /// <summary>
            /// The profile name and password are passed as UTF-16 strings; GetAddrBook passes null
            /// for both.
            /// </summary>
            [DllImport("MAPI32.DLL", EntryPoint = "MAPILogonEx@20", CharSet = CharSet.Ansi)]
            public static extern int MAPILogonEx(uint ulUIParam, [MarshalAs(UnmanagedType.LPWStr)] String lpszProfileName, [MarshalAs(UnmanagedType.LPWStr)] String lpszPassword, uint flFlags, out IntPtr lppSession);
        }

        /// <summary>
        /// An IUnknown-based COM import binds its methods by vtable position, so they must stay in
        /// this order, starting with the IMAPIProp methods the interface inherits. Only ResolveName
        /// and OpenEntry are called in this file.
        /// </summary>
        [ComImport]
        [ComVisible(false)]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        [Guid("00020309-0000-0000-C000-000000000046")]
        public interface IAddrBook
        {
            /// <summary>
            /// GetLastError through GetIDsFromNames fill the inherited IMAPIProp slots and hold the
            /// later methods at their positions.
            /// </summary>
            int GetLastError(int hResult, uint ulFlags, out IntPtr lppMAPIError);

            int SaveChanges(uint ulFlags);

            int GetProps(IntPtr lpPropTagArray, uint ulFlags, out uint lpcValues, out IntPtr lppPropArray);

            int GetPropList(uint ulFlags, out IntPtr lppPropTagArray);

            int OpenProperty(uint ulPropTag, ref Guid lpiid, uint ulInterfaceOptions, uint ulFlags, out IntPtr lppUnk);

            int SetProps(uint cValues, IntPtr lpPropArray, out IntPtr lppProblems);

            int DeleteProps(IntPtr lpPropTagArray, out IntPtr lppProblems);

            int CopyTo(uint ciidExclude, ref Guid rgiidExclude, IntPtr lpExcludeProps, uint ulUIParam, IntPtr lpProgress, ref Guid lpInterface, IntPtr lpDestObj, uint ulFlags, out IntPtr lppProblems);

            int CopyProps(IntPtr lpIncludeProps, uint ulUIParam, IntPtr lpProgress, ref Guid lpInterface, IntPtr lpDestObj, uint ulFlags, out IntPtr lppProblems);

            int GetNamesFromIDs(out IntPtr lppPropTags, ref Guid lpPropSetGuid, uint ulFlags, out uint lpcPropNames, out IntPtr lpppPropNames);

            int GetIDsFromNames(uint cPropNames, ref IntPtr lppPropNames, uint ulFlags, out IntPtr lppPropTags);

            /// <summary>
            /// GetSMTPAddress calls this with the byte count and pointer split out of an entry ID
            /// SPropValue.
            /// </summary>
            int OpenEntry(uint cbEntryID, IntPtr lpEntryID, IntPtr lpInterface, uint ulFlags, out uint lpulObjType, out IntPtr lppUnk);

            int CompareEntryIDs(uint cbEntryID1, IntPtr lpEntryID1, uint cbEntryID2, IntPtr lpEntryID2, uint ulFlags, out uint lpulResult);

            int Advise(uint cbEntryID, IntPtr lpEntryID, uint ulEventMask, IntPtr lpAdviseSink, out uint lpulConnection);

            int Unadvise(uint ulConnection);

            int CreateOneOff([MarshalAs(UnmanagedType.LPWStr)] string lpszName, [MarshalAs(UnmanagedType.LPWStr)] string lpszAdrType, [MarshalAs(UnmanagedType.LPWStr)] string lpszAddress, uint ulFlags, out uint lpcbEntryID, out IntPtr lppEntryID);

            int NewEntry(uint ulUIParam, uint ulFlags, uint cbEIDContainer, IntPtr lpEIDContainer, uint cbEIDNewEntryTpl, IntPtr lpEIDNewEntryTpl, out uint lpcbEIDNewEntry, out IntPtr lppEIDNewEntry);

            /// <summary>
            /// The ADRLIST is passed as a raw pointer, so the caller builds and frees its memory.
            /// </summary>
            int ResolveName(uint ulUIParam, uint ulFlags, [MarshalAs(UnmanagedType.LPWStr)] string lpszNewEntryTitle, IntPtr lpAdrList);

            int Address(out uint lpulUIParam, IntPtr lpAdrParms, out IntPtr lppAdrList);

            int Details(out uint lpulUIParam, IntPtr lpfnDismiss, IntPtr lpvDismissContext, uint cbEntryID, IntPtr lpEntryID, IntPtr lpfButtonCallback, IntPtr lpvButtonContext, [MarshalAs(UnmanagedType.LPWStr)] string lpszButtonText, uint ulFlags);

            int RecipOptions(uint ulUIParam, uint ulFlags, IntPtr lpRecip);

            int QueryDefaultRecipOpt([MarshalAs(UnmanagedType.LPWStr)] string lpszAdrType, uint ulFlags, out uint lpcValues, out IntPtr lppOptions);

            int GetPAB(out uint lpcbEntryID, out IntPtr lppEntryID);

            int SetPAB(uint cbEntryID, IntPtr lpEntryID);

            int GetDefaultDir(out uint lpcbEntryID, out IntPtr lppEntryID);

            int SetDefaultDir(uint cbEntryID, IntPtr lpEntryID);

            int GetSearchPath(uint ulFlags, out IntPtr lppSearchPath);

            int SetSearchPath(uint ulFlags, IntPtr lpSearchPath);

            int PrepareRecips(uint ulFlags, IntPtr lpSPropTagArray, IntPtr lpRecipList);
        }

        /// <summary>
        /// The same vtable-order rule as for IAddrBook applies here; GetAddrBook calls only
        /// OpenAddressBook.
        /// </summary>
        [ComImport]
        [ComVisible(false)]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        [Guid("00020300-0000-0000-C000-000000000046")]
        public interface IMAPISession
        {
            int GetLastError(int hResult, uint ulFlags, out IntPtr lppMAPIError);

            int GetMsgStoresTable(uint ulFlags, out IntPtr lppTable);

            int OpenMsgStore(uint ulUIParam, uint cbEntryID, IntPtr lpEntryID, ref Guid lpInterface, uint ulFlags, out IntPtr lppMDB);

            /// <summary>
            /// GetAddrBook passes IntPtr.Zero for lpInterface, asking for the default address book
            /// interface.
            /// </summary>
            int OpenAddressBook(uint ulUIParam, IntPtr lpInterface, uint ulFlags, out IntPtr lppAdrBook);

            int OpenProfileSection(ref Guid lpUID, ref Guid lpInterface, uint ulFlags, out IntPtr lppProfSect);

            int GetStatusTable(uint ulFlags, out IntPtr lppTable);

            int OpenEntry(uint cbEntryID, IntPtr lpEntryID, ref Guid lpInterface, uint ulFlags, out uint lpulObjType, out IntPtr lppUnk);

            int CompareEntryIDs(uint cbEntryID1, IntPtr lpEntryID1, uint cbEntryID2, IntPtr lpEntryID2, uint ulFlags, out uint lpulResult);

            int Advise(uint cbEntryID, IntPtr lpEntryID, uint ulEventMask, IntPtr lpAdviseSink, out uint lpulConnection);

            int Unadvise(uint ulConnection);

            int MessageOptions(uint ulUIParam, uint ulFlags, [MarshalAs(UnmanagedType.LPWStr)] string lpszAdrType, IntPtr lpMessage);

            int QueryDefaultMessageOpt([MarshalAs(UnmanagedType.LPWStr)] string lpszAdrType, uint ulFlags, out uint lpcValues, out IntPtr lppOptions);

            int EnumAdrTypes(uint ulFlags, out uint lpcAdrTypes, out IntPtr lpppszAdrTypes);

            int QueryIdentity(out uint lpcbEntryID, out IntPtr lppEntryID);

            int Logoff(uint ulUIParam, uint ulFlags, uint ulReserved);

            int SetDefaultStore(uint ulFlags, uint cbEntryID, IntPtr lpEntryID);

            int AdminServices(uint ulFlags, out IntPtr lppServiceAdmin);

            int ShowForm(uint ulUIParam, IntPtr lpMsgStore, IntPtr lpParentFolder, ref Guid lpInterface, uint ulMessageToken, IntPtr lpMessageSent, uint ulFlags, uint ulMessageStatus, uint ulMessageFlags, uint ulAccess, [MarshalAs(UnmanagedType.LPWStr)] string lpszMessageClass);

            int PrepareForm(ref Guid lpInterface, IntPtr lpMessage, out uint lpulMessageToken);
        }

        /// <summary>
        /// Mirrors MAPI's SPropValue with the value union read as one Int64; sequential layout
        /// gives a 4-byte tag, 4 bytes of padding and the value at offset 8, 16 bytes in all, which
        /// is the stride GetSMTPAddress uses.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct SPropValue
        {
            public uint ulPropTag;
            /// <summary>
            /// The padding places Value at offset 8, where the union begins.
            /// </summary>
            public uint dwAlignPad;
            public Int64 Value;
        }
    }



}
