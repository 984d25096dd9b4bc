using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace PPTControlor.Tests
{
    // Starts the built program for each test and talks to it over UDP as its client does.
    public class ProgramTests : IDisposable
    {
        private readonly UdpClient client = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        /// <summary>
        /// Notifications arrive on this fixed port 16162, while replies to requests return to the
        /// ephemeral port of client, so Ask and Notification read from different sockets and cannot
        /// take each other's datagrams.
        /// </summary>
        private readonly UdpClient notifications = new UdpClient(new IPEndPoint(IPAddress.Loopback, 16162));
        private readonly string dir = Directory.CreateTempSubdirectory().FullName;
        private readonly StringBuilder output = new StringBuilder();
        private readonly Process program;

        public ProgramTests()
        {
            program = Start();
            // SpinUntil gives false after 10 seconds rather than throwing, so a program that never
            // binds its port still lets the test run, and the test then fails on its first reply.
            SpinWait.SpinUntil(() => IPGlobalProperties.GetIPGlobalProperties().GetActiveUdpListeners().Any(e => e.Port == 16161), 10000);
        }

        public void Dispose()
        {
            // Kill(true) ends the whole process tree, which includes any POWERPNT process that the
            // program started.
            program.Kill(true);
            program.WaitForExit();
            client.Dispose();
            notifications.Dispose();
            Directory.Delete(dir, true);
        }

        private Process Start()
        {
            ProcessStartInfo psi = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "PPTControlor.dll")) { RedirectStandardOutput = true };
            Process p = Process.Start(psi);
            // The handler runs on another thread, so it appends under the same lock that Output
            // reads under; the null Data at end of stream becomes an empty line.
            p.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
            p.BeginOutputReadLine();
            return p;
        }

        private string Output
        {
            get { lock (output) return output.ToString(); }
        }

        /// <summary>
        /// The archive has an empty presentation.xml and entries slide1.xml to slideN.xml, and only
        /// the slide entries are counted, so Pptx(3) opens as three slides; the file is named by
        /// its count, so a second call with the same count overwrites it.
        /// </summary>
        private string Pptx(int slides)
        {
            string file = Path.Combine(dir, slides + ".pptx");
            using (ZipArchive zip = new ZipArchive(File.Create(file), ZipArchiveMode.Create))
            {
                zip.CreateEntry("ppt/presentation.xml");
                for (int i = 1; i <= slides; i++)
                    zip.CreateEntry("ppt/slides/slide" + i + ".xml");
            }
            return file;
        }

        private void Send(string json)
        {
            client.Send(Encoding.UTF8.GetBytes(json), new IPEndPoint(IPAddress.Loopback, 16161));
        }

        private JObject Ask(string json, int timeout = 5000)
        {
            Send(json);
            return Receive(client, timeout);
        }

        private JObject Notification(int timeout = 5000)
        {
            return Receive(notifications, timeout);
        }

        private static JObject Receive(UdpClient udp, int timeout)
        {
            // The timeout is set again on each call; when it expires, Receive throws
            // SocketException, which is returned as null.
            udp.Client.ReceiveTimeout = timeout;
            try
            {
                IPEndPoint from = null;
                return JObject.Parse(Encoding.UTF8.GetString(udp.Receive(ref from)));
            }
            catch (SocketException)
            {
                return null;
            }
        }

        /// <summary>
        /// Open requires the reply's ret to equal the slide count, then returns the next
        /// notification, which is the one sent when the show begins.
        /// </summary>
        private JObject Open(int slides)
        {
            JObject rep = Ask(new JObject { ["cmd"] = "open", ["file"] = Pptx(slides) }.ToString());
            Assert.Equal(slides, (int)rep["ret"]);
            return Notification();
        }

        private static void AssertSlide(JObject jo, int curSlide, int totalPages)
        {
            Assert.Equal("notify-slide-changed", (string)jo["cmd"]);
            Assert.Equal(curSlide, (int)jo["curSlide"]);
            Assert.Equal(totalPages, (int)jo["totalPages"]);
        }

        private static int[] PowerPointIds()
        {
            return Process.GetProcessesByName("POWERPNT").Select(p => p.Id).ToArray();
        }

        [Fact]
        public void SecondStartExitsAndBadDatagramIsLogged()
        {
            // A second instance, started while the first is running, must exit by itself within 10
            // seconds; the first instance stays up and is still expected to answer.
            Process second = Start();
            Assert.True(second.WaitForExit(10000));

            // A datagram that is not JSON gets no reply; the later close reply shows that the loop
            // went on, and the log must hold the exception line.
            Send("not json");
            Assert.Equal("rep-close", (string)Ask("{\"cmd\":\"close\"}")["cmd"]);
            Assert.Contains("Main Loop Exception", Output);
        }

        [Fact]
        public void OpenRepliesSlideCountAndStartsShow()
        {
            // This checks each listener on port 16161 is bound to a loopback address; if there are
            // no listeners, it passes with nothing checked.
            Assert.All(IPGlobalProperties.GetIPGlobalProperties().GetActiveUdpListeners().Where(e => e.Port == 16161), e => Assert.True(IPAddress.IsLoopback(e.Address)));
            AssertSlide(Open(3), 0, 3);

            // A file that does not exist is answered with ret 0 instead of a slide count.
            Assert.Equal(0, (int)Ask(new JObject { ["cmd"] = "open", ["file"] = Path.Combine(dir, "missing.pptx") }.ToString())["ret"]);
        }

        [Fact]
        public void GotoNotifiesSlideAndIgnoresPastEnd()
        {
            Open(3);

            Send("{\"cmd\":\"goto\",\"slide\":2}");
            AssertSlide(Notification(), 2, 3);
            // In a three-slide show, goto 2 is reported as slide 2 of 3, but goto 3 must bring no
            // notification within 500 ms.
            Send("{\"cmd\":\"goto\",\"slide\":3}");
            Assert.Null(Notification(500));
        }

        [Fact]
        public void GetSlideIndexRepliesOnlyDuringShow()
        {
            // Before anything is opened, get-slide-index gets no reply within 500 ms.
            Assert.Null(Ask("{\"cmd\":\"get-slide-index\"}", 500));

            Open(4);
            Send("{\"cmd\":\"goto\",\"slide\":1}");
            Notification();
            JObject rep = Ask("{\"cmd\":\"get-slide-index\"}");
            Assert.Equal("rep-get-slide-index", (string)rep["cmd"]);
            Assert.Equal(1, (int)rep["curSlide"]);
            Assert.Equal(4, (int)rep["totalPages"]);
        }

        [Fact]
        public void GetImageWritesOnePngEachSlide()
        {
            Open(3);

            JObject rep = Ask(new JObject { ["cmd"] = "get-image", ["dir"] = dir, ["md5"] = "abc" }.ToString());
            Assert.Equal("rep-get-image", (string)rep["cmd"]);
            Assert.Equal(3, (int)rep["ret"]);
            Assert.Equal(3, (int)rep["pages"]);
            Assert.Equal("abc", (string)rep["md5"]);
            string sub = Directory.CreateDirectory(Path.Combine(dir, "sub")).FullName;
            // With md5 "../up", the three files are written into sub as up_*.png, and the check on
            // dir that follows finds only the three abc files there.
            Assert.Equal(3, (int)Ask(new JObject { ["cmd"] = "get-image", ["dir"] = sub, ["md5"] = "../up" }.ToString())["ret"]);
            Assert.Equal(3, Directory.GetFiles(sub, "up_*.png").Length);
            Assert.Equal(new[] { "abc_000.png", "abc_001.png", "abc_002.png" }, Directory.GetFiles(dir, "*.png").Select(Path.GetFileName).OrderBy(f => f));
        }

        [Fact]
        public void FullscreenNotifiesOnlyAfterOpen()
        {
            // f5 before any open must bring no notification.
            Send("{\"cmd\":\"f5\"}");
            Assert.Null(Notification(500));

            Open(2);
            Send("{\"cmd\":\"fullscreen\"}");
            Assert.Equal("notify-fullscreen", (string)Notification()["cmd"]);
        }

        [Fact]
        public void CloseEndsShowAndQuitsPowerPointEachTime()
        {
            // Two rounds check that a fresh open after a close starts exactly one new POWERPNT
            // process; close then reports slide -1 of 2, then notify-quit, and that process has
            // ended.
            for (int round = 0; round < 2; round++)
            {
                int[] before = PowerPointIds();
                AssertSlide(Open(2), 0, 2);
                int[] mine = PowerPointIds().Except(before).ToArray();
                Assert.Single(mine);

                Assert.Equal("rep-close", (string)Ask("{\"cmd\":\"close\"}")["cmd"]);
                AssertSlide(Notification(), -1, 2);
                Assert.Equal("notify-quit", (string)Notification()["cmd"]);
                Assert.Empty(PowerPointIds().Intersect(mine));
            }
        }

        [Fact]
        public void SetPenSwitchesPointerDuringShow()
        {
            // This set-pen comes before any show, so it must write no pointer line; the final
            // assertion allows exactly the two lines from the later commands.
            Send("{\"cmd\":\"set-pen\",\"pen\":true}");
            Open(3);

            Send("{\"cmd\":\"set-pen\",\"pen\":true}");
            Send("{\"cmd\":\"set-pen\",\"pen\":false}");
            // set-pen gets no reply, so the test waits for the arrow line before it reads the
            // output.
            Assert.True(SpinWait.SpinUntil(() => Output.Contains("pointer: ppSlideShowPointerArrow"), 5000));
            Assert.Equal(new[] { "pointer: ppSlideShowPointerPen", "pointer: ppSlideShowPointerArrow" }, Output.Split('\n').Select(l => l.Trim()).Where(l => l.StartsWith("pointer")));
        }
    }
}
