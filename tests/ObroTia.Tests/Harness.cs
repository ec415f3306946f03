/*
 * Finds the built server and phone programs under the solution root, starts one server process per
 * test run on a free loopback port, and runs a fresh phone process for each PhoneSession. Server
 * wraps the JSON API with blocking Get and Post calls used to arrange and check data. PhoneSession
 * writes commands to the phone's standard input and splits its standard output into screens at
 * each "\n> " prompt. Creating a PhoneSession reads Server.Url, which starts the server first if
 * no test has yet, so the phone is pointed at a server that has answered.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace ObroTia.Tests
{
    /// <summary>The built programs: the phone stand-in (the start) and the server stand-in.</summary>
    static class Build
    {
        /// <summary>
        /// Walks up from the test assembly's folder until it finds a folder holding ObroTia.sln.
        /// </summary>
        public static readonly string Root = FindRoot();
        /// <summary>
        /// Takes the name of the folder above the test assembly's output folder; for example,
        /// bin/Debug/net10.0/ gives Debug, so the programs are looked up in the same build
        /// configuration.
        /// </summary>
        static readonly string Config = Path.GetFileName(Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)));

        static string FindRoot()
        {
            var d = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(d.FullName, "ObroTia.sln"))) d = d.Parent;
            return d.FullName;
        }

        /// <summary>
        /// For example, Dll("Phone") is
        /// &lt;Root&gt;/stubs/Phone/bin/&lt;Config&gt;/net10.0/Phone.dll.
        /// </summary>
        public static string Dll(string project) => Path.Combine(Root, "stubs", project, "bin", Config, "net10.0", project + ".dll");

        public static int FreePort()
        {
            // Binding port 0 lets the system choose an unused port; the listener is stopped at
            // once, and only the number is kept.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }
    }

    /// <summary>The server stand-in on a free loopback port, one for the whole test run.</summary>
    static class Server
    {
        /// <summary>
        /// Lazy runs Start once, on the first read of Url, and later reads reuse its result.
        /// </summary>
        static readonly Lazy<string> url = new Lazy<string>(Start);
        static readonly HttpClient http = new HttpClient();
        /// <summary>
        /// Counter for NewPhoneNumber, increased atomically so that tests running at once get
        /// distinct numbers.
        /// </summary>
        static int users;
        public static string Url => url.Value;
        /// <summary>
        /// A fresh upload folder for the run, passed to the server through PETSERVER_UPLOAD_DIR so
        /// tests can find the files it saves.
        /// </summary>
        public static string UploadDir { get; } = Path.Combine(Path.GetTempPath(), "obrotia-tests-" + Guid.NewGuid().ToString("N"));

        static string Start()
        {
            string u = $"http://127.0.0.1:{Build.FreePort()}/";
            var p = Process.Start(new ProcessStartInfo("dotnet", $"\"{Build.Dll("PetServer")}\" --urls {u}")
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
                Environment = { ["PETSERVER_UPLOAD_DIR"] = UploadDir },
            });
            // Output and error are read and discarded so the redirected pipes do not fill and
            // stall the server.
            p.OutputDataReceived += (s, e) => { };
            p.ErrorDataReceived += (s, e) => { };
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            // Kills the server and its child processes when the test process exits; failures there
            // are ignored.
            AppDomain.CurrentDomain.ProcessExit += (s, e) => { try { p.Kill(true); } catch { } };
            // Polls a GET endpoint up to 200 times, 100 ms apart, and returns the address as soon
            // as one request succeeds.
            for (int i = 0; i < 200; i++)
            {
                try { http.GetStringAsync(u + "api/GetRecommendEncycList?count=1").Wait(); return u; }
                catch { Thread.Sleep(100); }
            }
            throw new Exception("the server stand-in did not start");
        }

        /// <summary>A phone number no test has used yet.</summary>
        public static string NewPhoneNumber() => "139" + (DateTime.Now.Ticks % 100000).ToString("00000") + Interlocked.Increment(ref users).ToString("000");

        /// <summary>
        /// GetStringAsync throws on a non-success status, so a failing GET fails the test; the body
        /// is parsed as JSON.
        /// </summary>
        public static JToken Get(string path) => JToken.Parse(http.GetStringAsync(Url + path).Result);

        /// <summary>
        /// The body object is serialized to JSON, and the reply is parsed whatever its status code.
        /// </summary>
        public static JToken Post(string path, object body) => JToken.Parse(http.PostAsync(Url + path,
            new StringContent(JObject.FromObject(body).ToString(), Encoding.UTF8, "application/json")).Result.Content.ReadAsStringAsync().Result);

        /// <summary>A user registered straight on the server, as another phone would have done.</summary>
        public static string Register(string password = "pw123456")
        {
            // NewPhoneNumber gives "139", then five digits of the clock ticks, then a three-digit
            // counter; for example, ticks ending 42317 on the third call give 13942317003.
            string phone = NewPhoneNumber();
            // LoginName is set to the phone number, which lets tests look up a user's moments by
            // login name.
            Post("api/UserRegister", new { PhoneNumber = phone, Password = password, CurrentGeoPos = "0|0", LoginName = phone });
            return phone;
        }
    }

    /// <summary>The app started from its start command (the phone stand-in) against the server stand-in; commands go
    /// in as a user types them, each answered by the screen the phone prints.</summary>
    sealed class PhoneSession : IDisposable
    {
        readonly Process process;
        /// <summary>
        /// Everything the phone has printed so far, kept whole so that SmsCode can search all
        /// earlier output for codes.
        /// </summary>
        readonly StringBuilder output = new StringBuilder();
        /// <summary>
        /// Guards output and read, and is the monitor the reader thread pulses when text arrives.
        /// </summary>
        readonly object gate = new object();
        /// <summary>
        /// Offset in output where the next unread screen starts.
        /// </summary>
        int read;
        public string Screen { get; private set; }
        public string Output { get { lock (gate) return output.ToString(); } }

        public PhoneSession(params (string Name, string Value)[] settings)
        {
            // The phone gets the server's API, device and web addresses through its environment.
            var psi = new ProcessStartInfo("dotnet", $"\"{Build.Dll("Phone")}\"")
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                Environment = { ["OBROTIA_API_URL"] = Server.Url + "api/", ["OBROTIA_DEVICE_SERVER_URL"] = Server.Url,
                    ["OBROTIA_WEB_URL"] = Server.Url },
            };
            // Extra settings are added after the defaults, so a setting with the same name
            // replaces the default.
            foreach (var (name, value) in settings) psi.Environment[name] = value;
            process = Process.Start(psi);
            // Each command is flushed at once so the phone sees it before Next starts waiting.
            process.StandardInput.AutoFlush = true;
            process.ErrorDataReceived += (s, e) => { };
            process.BeginErrorReadLine();
            // A background thread copies standard output into the buffer as it arrives, so Next
            // can wait for a prompt with a timeout; being a background thread, it does not keep
            // the test process alive.
            new Thread(() =>
            {
                var buffer = new char[4096];
                int n;
                while ((n = process.StandardOutput.Read(buffer, 0, buffer.Length)) > 0)
                    lock (gate) { output.Append(buffer, 0, n); Monitor.PulseAll(gate); }
                // At end of stream an exit marker is appended, which makes Next stop waiting and
                // throw.
                lock (gate) { output.Append("\n<exit>"); Monitor.PulseAll(gate); }
            }) { IsBackground = true }.Start();
            // The start screen is read up to the first prompt.
            Screen = Next();
        }

        // The text up to the next prompt.
        string Next()
        {
            lock (gate)
            {
                var deadline = DateTime.Now.AddSeconds(60);
                while (true)
                {
                    string all = output.ToString();
                    // A screen ends at a newline followed by "> ", and read moves past those three
                    // characters. For example, output "A\n> B\n> " gives "A" with read at 4, then
                    // "B" with read at 8.
                    int end = all.IndexOf("\n> ", read, StringComparison.Ordinal);
                    if (end >= 0) { string s = all.Substring(read, end - read); read = end + 3; return s; }
                    // Throws with the unread output when the phone has exited or no prompt came
                    // within 60 s.
                    if (all.EndsWith("<exit>") || DateTime.Now > deadline) throw new Exception("the phone stopped answering:\n" + all.Substring(read));
                    // Wait releases the lock so the reader can append; the 500 ms limit makes the
                    // deadline get checked even when nothing arrives.
                    Monitor.Wait(gate, 500);
                }
            }
        }

        public string Do(string command)
        {
            process.StandardInput.WriteLine(command);
            string s = Next();
            // When the screen begins with the command and a newline, that echoed line is cut off;
            // Screen keeps the result for later reads.
            return Screen = s.StartsWith(command + "\n") ? s.Substring(command.Length + 1) : s;
        }

        /// <summary>Several commands in order; the screen after the last.</summary>
        public string Run(params string[] commands)
        {
            // With no commands, Run returns the current screen unchanged.
            foreach (var c in commands) Do(c);
            return Screen;
        }

        /// <summary>The last code the SMS stand-in delivered to this phone number.</summary>
        public string SmsCode(string phone) =>
            Regex.Matches(Output, @"\[SMS to 86-" + phone + @"\][^\n]*?(\d{4})\s*$", RegexOptions.Multiline).Cast<Match>().Last().Groups[1].Value;

        /// <summary>Logs in from the start screen (consent overlay agreed first).</summary>
        public string Login(string phone, string password = "pw123456") =>
            Run("tap btnAgree", $"type entPhoneNumber {phone}", $"type entPassword {password}", "tap btnLogin", "wait 1");

        public void Dispose()
        {
            // Asks the phone to quit, then kills it and its children if it has not exited within
            // three seconds; errors are swallowed.
            try { process.StandardInput.WriteLine("quit"); if (!process.WaitForExit(3000)) process.Kill(true); } catch { }
        }
    }
}
