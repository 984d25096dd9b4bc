/*
 * Drives a PowerPoint instance through COM automation and reports its slide-show state as JSON
 * over the UDP socket passed in by the caller. One Application object is created lazily by GetApp,
 * which attaches event handlers once per instance. Those handlers push notify messages to a fixed
 * local endpoint, while the public methods do the work behind commands received by Program. Most
 * public methods first check that a PowerPoint process is running. Any COM failure clears app, so
 * the next call builds a fresh instance.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Office.Interop.PowerPoint;
using Newtonsoft.Json.Linq;

namespace PPTControlor
{
    public partial class PPTControl
    {
        /// <summary>
        /// Fixed destination for unsolicited notifications (quit, slide change, fullscreen);
        /// replies to requests are sent by Program to the requester's own address instead.
        /// </summary>
        private EndPoint ep = new IPEndPoint(IPAddress.Parse("127.0.0.1"), 16162);

        /// <summary>
        /// Win32 call that moves the mouse to screen coordinates; used after slide changes and
        /// clicks to park the cursor at the top-left corner.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SetCursorPos", CharSet = CharSet.Auto)]
        public static extern bool SetCursorPos(int x, int y);

        /// <summary>
        /// Set once the handlers are attached to the current app, and reset whenever a new
        /// Application is created, so each instance gets its handlers exactly once.
        /// </summary>
        private bool attach;
        Microsoft.Office.Interop.PowerPoint.Application app;
        private Socket socket;

        public PPTControl(Socket socket_)
        {
            socket = socket_;
        }

        /// <summary>
        /// Runs on PresentationClose: quits PowerPoint and drops the reference, ignoring errors
        /// from an instance that is already gone, then always sends notify-quit.
        /// </summary>
        private void OnQuit(Presentation pre){
            try
            {
                if (app != null) { 
                    app.Quit();
                    app = null;
                }
            }catch { }

            JObject jo = new JObject();
            jo["cmd"] = "notify-quit";
            Program.SendTo(socket, jo, ep);
        }

        /// <summary>
        /// Reports a zero-based position, so CurrentShowPosition 3 is sent as curSlide 2, then
        /// parks the cursor.
        /// </summary>
        private void OnNext(SlideShowWindow Wn)
        {
            JObject jo = new JObject();
            jo["cmd"] = "notify-slide-changed";
            jo["curSlide"] = Wn.View.CurrentShowPosition - 1;
            jo["totalPages"] = Wn.Presentation.Slides.Count;
            Program.SendTo(socket, jo, ep);

            SetCursorPos(0, 0);
        }

        private void OnBeginShow(SlideShowWindow Wn)
        {
            Console.WriteLine("OnBeginShow " + Wn.View.CurrentShowPosition);
        }

        /// <summary>
        /// curSlide -1 tells the listener that no show is running, while totalPages still carries
        /// the slide count.
        /// </summary>
        private void OnEndShow(Presentation Pres)
        {
            Console.WriteLine("OnEndShow");

            JObject jo = new JObject();
            jo["cmd"] = "notify-slide-changed";
            jo["curSlide"] = -1;
            jo["totalPages"] = Pres.Slides.Count;
            Program.SendTo(socket, jo, ep);
        }

        /// <summary>
        /// Wraps GetApp; with makeVisble it shows the window only if it is hidden, and it clears
        /// app whenever acquisition fails.
        /// </summary>
        private bool GetApp(bool makeVisble)
        {
            if (this.GetApp())
            {
                if(makeVisble && app.Visible == Microsoft.Office.Core.MsoTriState.msoFalse)
                    app.Visible = Microsoft.Office.Core.MsoTriState.msoTrue;
                return true;
            }
            app = null;
            return false;
        }

        /// <summary>
        /// Creates the COM Application on first use and subscribes the event handlers once; on any
        /// exception it logs, clears app and returns false, so the next call retries creation.
        /// </summary>
        private bool GetApp()
        {
            try
            {
                if (app == null)
                {
                    app = new Microsoft.Office.Interop.PowerPoint.Application();
                    attach = false;
                }
                if (!attach)
                {
                    app.SlideShowNextSlide += OnNext;
                    app.SlideShowBegin += OnBeginShow;
                    app.SlideShowEnd += OnEndShow;
                    app.SlideShowNextClick += OnSlideShowNextClick;
                    app.PresentationClose += OnQuit;
                    attach = true;
                }
                return true;
            }
            catch (Exception e)
            {
                Console.WriteLine("Get PowerPoint Failed:");
                Console.WriteLine(e);
                app = null;
                return false;
            }
        }

        private void OnSlideShowNextClick(SlideShowWindow Wn, Effect nEffect)
        {
            // workaround: make cusor to (0,0) after click to prevent hover red bullet
            SetCursorPos(0, 0);
        }

        /// <summary>
        /// Compares every process name, lowercased, to powerpnt or wpp and stops at the first
        /// match; the callers below use it as a guard so they act only when such a process exists.
        /// </summary>
        private bool IsPowerPointRunning()
        {
            Process[] ps = Process.GetProcesses();
            foreach (Process p in ps)
            {
                string pn = p.ProcessName.ToLower();
                if (pn == "powerpnt" || pn == "wpp")
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Needs both a running process and an app already held from an earlier call, so it never
        /// creates an instance itself. With presentations open, it shows the app, runs the active
        /// presentation's show and sends notify-fullscreen. With none, it quits PowerPoint and
        /// returns false; a COM error drops the reference.
        /// </summary>
        public bool SetFullScreen()
        {
            if (!IsPowerPointRunning())
                return false;

            if (app == null) return false;

            if (!GetApp()) return false;

            try
            {
                if (app.Presentations.Count > 0)
                {
                    app.Visible = Microsoft.Office.Core.MsoTriState.msoTrue;
                    app.ActivePresentation.SlideShowSettings.Run();
                    JObject jo = new JObject();
                    jo["cmd"] = "notify-fullscreen";
                    Program.SendTo(socket, jo, ep);
                    return true;
                }
                else
                {
                    app.Quit();
                    app = null;
                    return false;
                }
            }
            catch {
                app = null;
            }

            return false;
        }

        /// <summary>
        /// pageIndex is 1-based and is ignored when outside 1..slide count; Run starts a slide show
        /// and its view then jumps to the requested slide.
        /// </summary>
        public void GotoPage(int pageIndex)
        {
            if (!IsPowerPointRunning())
                return;

            if (!GetApp(true)) return;

            if (app.Presentations.Count > 0)
            {
                Presentation pres = app.ActivePresentation;
                int cnt = pres.Slides.Count;
                if (pageIndex >= 1 && pageIndex <= cnt)
                {
                    try
                    {
                        pres.SlideShowSettings.Run().View.GotoSlide(pageIndex);
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("GotoSlide Failed:");
                        Console.WriteLine(e);
                    }
                }
            }
        }

        /// <summary>
        /// Opens read-only, not untitled, with a window. Returns the slide count, and starts a show
        /// only when that count is above zero; any failure returns 0.
        /// </summary>
        public int Open(string filePath)
        {
            if (!GetApp(true)) return 0;

            try
            {
                Presentation pres = app.Presentations.Open(filePath, 
                    Microsoft.Office.Core.MsoTriState.msoTrue,
                    Microsoft.Office.Core.MsoTriState.msoFalse,
                    Microsoft.Office.Core.MsoTriState.msoTrue);

                int numSlides = pres.Slides.Count;

                if (numSlides > 0)
                {
                    pres.SlideShowSettings.Run();
                }

                return numSlides;
            }
            catch (Exception e)
            {
                Console.WriteLine("Open File Failed:");
                Console.WriteLine(e);
                return 0;
            }
        }

        /// <summary>
        /// Closes every open presentation before quitting, then releases the reference.
        /// </summary>
        public void Close()
        {
            if (app != null)
            {
                foreach (Presentation pres in app.Presentations)
                {
                    pres.Close();
                }
                app?.Quit();
                app = null;
            }
        }

        /// <summary>
        /// Exports each slide of the active presentation as a PNG in fileDir, named from the
        /// file-name part of md5 plus a zero-based three-digit index, e.g. md5 ab12 gives
        /// ab12_000.png for slide 1 and ab12_011.png for slide 12. The return value counts
        /// successful exports, and one failed slide is logged and skipped.
        /// </summary>
        public int GetThumbnail(string fileDir, string md5, ref int pages)
        {
            if (!IsPowerPointRunning()) return 0;
            try
            {
                if (!GetApp(false))
                    return 0;

                if (app.Presentations.Count > 0)
                {
                    Presentation pres = app.ActivePresentation;
                    // pages is set before exporting, so the caller learns the total even if every
                    // export fails.
                    int cnt = pages = pres.Slides.Count;
                    int succCount = 0;

                    for (int i = 1; i <= cnt; i++)
                    {
                        Slide slide = pres.Slides[i];
                        string img = Path.Combine(fileDir, string.Format("{0}_{1:D3}.png", Path.GetFileName(md5), i - 1));
                        try
                        {
                            slide.Export(img, "png");
                            succCount++;
                        }
                        catch (Exception e)
                        {
                            Console.WriteLine("Export Image({0}) failed:", i - 1);
                            Console.WriteLine(e);
                        }
                    }

                    Console.WriteLine("get image: {0} / {1}", succCount, pages);

                    return succCount;
                }
                return 0;
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                return 0;
            }
        }

        /// <summary>
        /// Switches the running show's pointer between pen and arrow, and silently does nothing
        /// without a presentation or a show window; COM errors are swallowed.
        /// </summary>
        public void SetPen(bool bPen)
        {
            if (!IsPowerPointRunning())
                return;

            if (!GetApp(true)) return;

            if (app.Presentations.Count <= 0) return;

            if (app.SlideShowWindows.Count <= 0) return;

            Presentation pres = app.ActivePresentation;
            try {
                pres.SlideShowWindow.View.PointerType = bPen ? PpSlideShowPointerType.ppSlideShowPointerPen : PpSlideShowPointerType.ppSlideShowPointerArrow;
            }
            catch { }
        }

        /// <summary>
        /// On success fills a zero-based current slide and the total. Returns false when there is
        /// no process, presentation or show window, or on a COM error; the ref values may already
        /// be changed by then, so callers ignore them on false.
        /// </summary>
        public bool GetCurSlide(ref int curSlide, ref int totalSlides)
        {
            if (!IsPowerPointRunning())
                return false;

            if (!GetApp(true)) return false;

            if (app.Presentations.Count <= 0) return false;

            if (app.SlideShowWindows.Count <= 0) return false;

            try{
                curSlide = app.ActivePresentation.SlideShowWindow.View.CurrentShowPosition - 1;
                totalSlides = app.ActivePresentation.Slides.Count;
                return true;
            }catch { return false;}
        }

    }
}
