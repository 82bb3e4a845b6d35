using System;
using System.Collections.Generic;
using DorvelixPublicCommon;
using DorvelixPublicCommon.Api.Dto.ResponseObjects;
using DorvelixUploader;

namespace DorvelixUploader
{
    public class FMFile
    {
        public Pri.LongPath.FileInfo File { get; set; }
        public string DisplayName { get; set; }
        public string PathInUpload { get; set; }
    }
}

namespace Dorvelix
{
    public class DorvelixUploader
    {
        public DorvelixUploader(string token, string recipients, string subject, string body, bool notify, bool confirmation, int days, string password, PublicCommonConst.Sources source, string clientVersion, string environment) { }
        public event Action<long, long, long> UploadProgress;
        public event Action<string, string, IList<TransferRecipient>> UploadComplete;
        public event Action<Exception> UploadException;
        public long BytesUploaded { get; private set; }
        public long BytesTotal { get; private set; }
        public int FileCount { get; private set; }
        public int Days { get; private set; }
        public void AddFileToUploadQueue(FMFile file) { throw new NotImplementedException(); }
        public IList<string> GetDuplicateFilenames() { throw new NotImplementedException(); }
        public void StartUpload() { throw new NotImplementedException(); }
    }
}
