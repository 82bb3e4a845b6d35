using System;
using Microsoft.Office.Interop.Outlook;

namespace RenneTra.Util
{
    public static class MAPI
    {
        /// <summary>
        /// True for attachments that are not plain files: embedded Outlook items and OLE objects.
        /// The send path leaves them in the mail.
        /// </summary>
        public static bool IsEmbeddedAttachment(Attachment att)
        {
            OlAttachmentType type = att.Type;
            return type == OlAttachmentType.olEmbeddeditem || type == OlAttachmentType.olOLE;
        }
    }
}
