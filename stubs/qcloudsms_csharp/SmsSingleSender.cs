// Stand-in for qcloudsms_csharp (the SMS gateway): it delivers the text to the phone, i.e. prints
// `[SMS to 86-13800000000] template 423482: 13800000000,4567` on standard output, where the user sees it.
using System;
using System.Threading;

namespace qcloudsms_csharp
{
    public class SmsSingleSender
    {
        static int lastSid;

        readonly int appid;

        public SmsSingleSender(int appid, string appkey) { this.appid = appid; }

        /// <summary>
        /// Nothing is sent or checked here, so a call that returns gives result 0, unlike the
        /// library, which sends the request to the SMS service over HTTP and can throw.
        /// </summary>
        public SmsSingleSenderResult sendWithParam(string nationCode, string phoneNumber, int templateId,
            string[] parameters, string sign, string extend, string ext)
        {
            Console.WriteLine($"[SMS to {nationCode}-{phoneNumber}] template {templateId}: {string.Join(",", parameters)}");
            return new SmsSingleSenderResult { result = 0, errMsg = "OK", ext = ext, sid = $"{appid}-{Interlocked.Increment(ref lastSid)}" };
        }
    }

    public class SmsSingleSenderResult
    {
        public int result;
        public string errMsg;
        public string ext;
        public string sid;

        public override string ToString() => $"SmsSingleSenderResult result={result} errMsg={errMsg} sid={sid} ext={ext}";
    }
}

namespace qcloudsms_csharp.json
{
    public class JSONException : Exception
    {
        public JSONException(string message) : base(message) { }
    }
}

namespace qcloudsms_csharp.httpclient
{
    public class HTTPException : Exception
    {
        public HTTPException(string message) : base(message) { }
    }
}
