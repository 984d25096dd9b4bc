// Stand-in for Microsoft.Office.Interop.PowerPoint and Microsoft.Office.Core (office.dll), which NuGet doesn't
// serve and which need PowerPoint on Windows. Only the members that PPTControl calls, under PowerPoint's names.
// It counts the slides of .pptx files, runs their shows in memory, raises PowerPoint's events and writes a
// console line for what PowerPoint's screen would show. Slide images are blank PNG placeholders: no renderer.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Office.Core;

namespace Microsoft.Office.Core
{
    public enum MsoTriState { msoTrue = -1, msoFalse = 0 }
}

namespace Microsoft.Office.Interop.PowerPoint
{
    public delegate void EApplication_SlideShowNextSlideEventHandler(SlideShowWindow Wn);
    public delegate void EApplication_SlideShowBeginEventHandler(SlideShowWindow Wn);
    public delegate void EApplication_SlideShowEndEventHandler(Presentation Pres);
    public delegate void EApplication_SlideShowNextClickEventHandler(SlideShowWindow Wn, Effect nEffect);
    public delegate void EApplication_PresentationCloseEventHandler(Presentation Pres);

    public enum PpSlideShowPointerType { ppSlideShowPointerArrow = 1, ppSlideShowPointerPen = 2 }

    public class Effect
    {
    }

    public class Application
    {
        // PowerPoint's process, as COM starts POWERPNT.EXE; it ends when its standard input closes
        private Process process = Process.Start(new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "POWERPNT")) { RedirectStandardInput = true });

        public event EApplication_SlideShowNextSlideEventHandler SlideShowNextSlide;
        public event EApplication_SlideShowBeginEventHandler SlideShowBegin;
        public event EApplication_SlideShowEndEventHandler SlideShowEnd;
        /// <summary>
        /// This stub never raises SlideShowNextClick, unlike PowerPoint, which raises it on each
        /// click in a running show.
        /// </summary>
        public event EApplication_SlideShowNextClickEventHandler SlideShowNextClick;
        public event EApplication_PresentationCloseEventHandler PresentationClose;

        public Application()
        {
            Presentations = new Presentations(this);
        }

        /// <summary>
        /// Setting Visible changes nothing here, unlike PowerPoint, where it shows or hides the
        /// application window.
        /// </summary>
        public MsoTriState Visible { get; set; } = MsoTriState.msoFalse;
        public Presentations Presentations { get; }
        public Presentation ActivePresentation => Presentations.list.Last();
        public List<SlideShowWindow> SlideShowWindows => Presentations.list.Select(p => p.SlideShowWindow).Where(w => w != null).ToList();

        public void Quit()
        {
            process.Kill();
            process.WaitForExit();
            Presentations.list.Clear();
        }

        internal SlideShowWindow Run(Presentation pres)
        {
            if (pres.SlideShowWindow == null)
            {
                pres.SlideShowWindow = new SlideShowWindow(pres);
                SlideShowBegin?.Invoke(pres.SlideShowWindow);
                pres.SlideShowWindow.View.GotoSlide(1);
            }
            return pres.SlideShowWindow;
        }

        internal void Show(SlideShowWindow Wn)
        {
            Console.WriteLine("slide {0} of {1}", Wn.View.CurrentShowPosition, Wn.Presentation.Slides.Count);
            SlideShowNextSlide?.Invoke(Wn);
        }

        internal void Close(Presentation pres)
        {
            if (!Presentations.list.Contains(pres))
                return;
            if (pres.SlideShowWindow != null)
            {
                pres.SlideShowWindow = null;
                SlideShowEnd?.Invoke(pres);
            }
            PresentationClose?.Invoke(pres);
            Presentations.list.Remove(pres);
        }
    }

    public class Presentations : IEnumerable
    {
        internal readonly List<Presentation> list = new List<Presentation>();
        private readonly Application app;

        internal Presentations(Application app_)
        {
            app = app_;
        }

        public int Count => list.Count;

        /// <summary>
        /// ReadOnly, Untitled and WithWindow are ignored here, unlike PowerPoint, which honours
        /// them when it opens the file.
        /// </summary>
        public Presentation Open(string FileName, MsoTriState ReadOnly, MsoTriState Untitled, MsoTriState WithWindow)
        {
            using (ZipArchive zip = ZipFile.OpenRead(FileName))
            {
                Presentation pres = new Presentation(app, zip.Entries.Count(e => Regex.IsMatch(e.FullName, @"^ppt/slides/slide\d+\.xml$")));
                list.Add(pres);
                return pres;
            }
        }

        // a copy, so that a presentation may close inside a loop over them
        public IEnumerator GetEnumerator() => list.ToArray().GetEnumerator();
    }

    public class Presentation
    {
        internal Presentation(Application app, int numSlides)
        {
            Application = app;
            Slides = new Slides(numSlides);
            SlideShowSettings = new SlideShowSettings(this);
        }

        public Application Application { get; }
        public Slides Slides { get; }
        public SlideShowSettings SlideShowSettings { get; }
        public SlideShowWindow SlideShowWindow { get; internal set; }

        public void Close() => Application.Close(this);
    }

    public class Slides
    {
        private readonly Slide[] slides;

        internal Slides(int count)
        {
            slides = Enumerable.Range(0, count).Select(i => new Slide()).ToArray();
        }

        public int Count => slides.Length;
        public Slide this[int Index] => slides[Index - 1];
    }

    public class Slide
    {
        private const string BlankPng = "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAAAAAA6fptVAAAACklEQVR42mP4DwABAQEAHLCMmQAAAABJRU5ErkJggg==";

        /// <summary>
        /// FilterName is ignored, and the same PNG bytes are written whatever format is asked for.
        /// </summary>
        public void Export(string FileName, string FilterName)
        {
            File.WriteAllBytes(FileName, Convert.FromBase64String(BlankPng));
        }
    }

    public class SlideShowSettings
    {
        private readonly Presentation pres;

        internal SlideShowSettings(Presentation pres_)
        {
            pres = pres_;
        }

        public SlideShowWindow Run() => pres.Application.Run(pres);
    }

    public class SlideShowWindow
    {
        internal SlideShowWindow(Presentation pres)
        {
            Presentation = pres;
            View = new SlideShowView(this);
        }

        public Presentation Presentation { get; }
        public SlideShowView View { get; }
    }

    public class SlideShowView
    {
        private readonly SlideShowWindow window;
        private PpSlideShowPointerType pointerType = PpSlideShowPointerType.ppSlideShowPointerArrow;

        internal SlideShowView(SlideShowWindow window_)
        {
            window = window_;
        }

        public int CurrentShowPosition { get; private set; }

        public PpSlideShowPointerType PointerType
        {
            get { return pointerType; }
            set
            {
                pointerType = value;
                Console.WriteLine("pointer: " + value);
            }
        }

        public void GotoSlide(int Index)
        {
            CurrentShowPosition = Index;
            window.Presentation.Application.Show(window);
        }
    }
}
