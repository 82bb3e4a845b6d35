using System;
using Microsoft.Office.Interop.Outlook;

namespace RenneTra.Util
{
    public static class MAPI
    {
        public static bool IsEmbeddedAttachment(Attachment att) { throw new NotImplementedException(); }
    }
}
