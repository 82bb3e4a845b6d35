using System;
using System.Collections.Generic;

namespace DorvelixPublicCommon
{
    public static class PublicCommonConst
    {
        public enum Sources { Outlook, DorvelixOutlookConfigDev }
    }
}

namespace DorvelixPublicCommon.Api.Dto.ResponseObjects
{
    public class TransferRecipient
    {
        public string email { get; set; }
        public string downloadlink { get; set; }
    }
}

namespace Communication
{
    public static class Http
    {
        public static DorvelixPublicCommon.PublicCommonConst.Sources CommonSource { get; set; }
    }
}

namespace Dorvelix
{
    public static class Authenticator
    {
        public static string GetEnvironment() { throw new NotImplementedException(); }
    }
}
