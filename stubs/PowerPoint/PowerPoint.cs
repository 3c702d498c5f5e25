// A stand-in for PowerPoint, a host program that can't run here: not PowerPoint's interop assembly,
// only the members PPTControl calls. It opens a .pptx from disk (its slides are ppt/slides/slideN.xml,
// a slide's click steps its clickEffect timing nodes) and keeps the show's slide and click.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Office.Core;

namespace Microsoft.Office.Core
{
    public enum MsoTriState
    {
        msoTrue = -1,
        msoFalse = 0
    }
}

namespace Microsoft.Office.Interop.PowerPoint
{
    public class Application
    {
        public Presentations Presentations { get; } = new Presentations();
    }

    public class Presentations
    {
        /// <summary>
        /// ReadOnly, Untitled and WithWindow are all ignored here. PowerPoint honours them and, for
        /// example, opens with no window when WithWindow is msoFalse.
        /// </summary>
        public Presentation Open(string FileName, MsoTriState ReadOnly, MsoTriState Untitled, MsoTriState WithWindow)
        {
            return new Presentation(FileName);
        }
    }

    public class Slides
    {
        public int Count { get; internal set; }
    }

    public class Presentation
    {
        // each slide's effects in order: "click", "with" or "after"
        internal readonly List<string[]> effects = new List<string[]>();
        private SlideShowWindow window;

        internal Presentation(string fileName)
        {
            using (ZipArchive zip = ZipFile.OpenRead(fileName))
            {
                ZipArchiveEntry entry;
                while ((entry = zip.GetEntry("ppt/slides/slide" + (this.effects.Count + 1) + ".xml")) != null)
                {
                    string xml = new StreamReader(entry.Open()).ReadToEnd();
                    this.effects.Add(Regex.Matches(xml, "nodeType=\"(click|with|after)Effect\"").Cast<Match>().Select(m => m.Groups[1].Value).ToArray());
                }
            }
        }

        public Slides Slides
        {
            get { return new Slides { Count = this.effects.Count }; }
        }

        public SlideShowSettings SlideShowSettings
        {
            get { return new SlideShowSettings(this); }
        }

        public SlideShowWindow SlideShowWindow
        {
            get { return this.window ?? throw new InvalidOperationException("no slide show is running"); }
            internal set { this.window = value; }
        }

        public void Close()
        {
            // This only drops the running show. PowerPoint's Close closes the whole presentation.
            this.window = null;
        }
    }

    public class SlideShowSettings
    {
        private readonly Presentation presentation;

        internal SlideShowSettings(Presentation presentation)
        {
            this.presentation = presentation;
        }

        public void Run()
        {
            this.presentation.SlideShowWindow = new SlideShowWindow(this.presentation);
        }
    }

    public class SlideShowWindow
    {
        internal SlideShowWindow(Presentation presentation)
        {
            this.View = new SlideShowView(presentation);
        }

        public int HWND
        {
            // This is always 0 here. PowerPoint gives the slide show window's real handle.
            get { return 0; }
        }

        public SlideShowView View { get; }

        /// <summary>
        /// This does nothing here. PowerPoint activates the slide show window.
        /// </summary>
        public void Activate()
        {
        }
    }

    public class SlideShowView
    {
        private readonly Presentation presentation;
        private int position = 1;
        private int click;

        internal SlideShowView(Presentation presentation)
        {
            this.presentation = presentation;
        }

        // a slide's effects; the view of a closed show is gone, as in PowerPoint
        private string[] slide(int index)
        {
            if (this.presentation.SlideShowWindow.View != this || index < 1 || index > this.presentation.effects.Count)
            {
                throw new ArgumentOutOfRangeException(nameof(index));
            }
            return this.presentation.effects[index - 1];
        }

        public int CurrentShowPosition
        {
            get
            {
                this.slide(this.position);
                return this.position;
            }
        }

        public int GetClickIndex()
        {
            this.slide(this.position);
            return this.click;
        }

        public int GetClickCount()
        {
            return this.slide(this.position).Count(effect => effect == "click");
        }

        public bool FirstAnimationIsAutomatic()
        {
            string[] effects = this.slide(this.position);
            return effects.Length > 0 && effects[0] != "click";
        }

        public void GotoSlide(int Index, MsoTriState ResetSlide)
        {
            this.slide(Index);
            this.position = Index;
            this.click = 0;
        }

        public void GotoClick(int Index)
        {
            if (Index < 0 || Index > this.GetClickCount())
            {
                throw new ArgumentOutOfRangeException(nameof(Index));
            }
            this.click = Index;
        }

        public void Next()
        {
            if (this.click < this.GetClickCount())
            {
                this.click++;
            }
            else if (this.position < this.presentation.effects.Count)
            {
                this.GotoSlide(this.position + 1, MsoTriState.msoTrue);
            }
        }

        public void Previous()
        {
            if (this.GetClickIndex() > 0)
            {
                this.click--;
            }
            else if (this.position > 1)
            {
                this.GotoSlide(this.position - 1, MsoTriState.msoTrue);
                this.click = this.GetClickCount();
            }
        }
    }
}
