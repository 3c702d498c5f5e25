/*
 * Starts the node stub server with the port of the socketUrl setting and waits until it accepts
 * TCP connections. It then runs MainForm on a background thread with its own message loop and uses
 * reflection to swap ImageManager's private formGraphics for a bitmap's Graphics. Finally it waits
 * until the SocketManager's id is no longer empty. Tests send JSON orders by writing them to the
 * server's standard input. Because the results arrive asynchronously, tests poll private fields
 * through get inside waitFor. Dispose closes the form on its own thread, then kills the server if
 * it is still running.
 */
using System;
using System.Collections;
using System.Configuration;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Office.Interop.PowerPoint;
using Xunit;

namespace PPTControl.Tests
{
    // The stub server and the program's MainForm on a thread of its own, as Program runs it.
    // Its strokes land on a Bitmap, so that the tests can read them.
    class Harness : IDisposable
    {
        public Process server;
        public MainForm form;
        public Thread thread;
        public Bitmap bitmap;

        public Harness()
        {
            Uri url = new Uri(ConfigurationManager.AppSettings["socketUrl"]);
            var info = new ProcessStartInfo("node", "stubs/server.js") { UseShellExecute = false, RedirectStandardInput = true };
            // The relative path stubs/server.js is resolved from the folder four levels above the
            // test output directory.
            info.WorkingDirectory = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
            info.EnvironmentVariables["PORT"] = url.Port.ToString();
            this.server = Process.Start(info);
            waitFor(() =>
            {
                // The TcpClient constructor throws until the server listens, and waitFor treats
                // that as not yet.
                using (new TcpClient(url.Host, url.Port))
                {
                    return true;
                }
            });
            var created = new ManualResetEvent(false);
            this.thread = new Thread(() =>
            {
                this.form = new MainForm();
                // This is set before Application.Run, which blocks until the form closes, so the
                // constructor can use form once WaitOne returns.
                created.Set();
                System.Windows.Forms.Application.Run(this.form);
            });
            // A background thread cannot keep the test process alive if the message loop never
            // ends.
            this.thread.IsBackground = true;
            this.thread.Start();
            created.WaitOne();
            this.bitmap = new Bitmap(this.form.Width, this.form.Height);
            typeof(ImageManager).GetField("formGraphics", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(this.image, Graphics.FromImage(this.bitmap));
            // An id that is no longer empty means the SocketManager has logged in.
            waitFor(() => (string)get(this.socket, "id") != "");
        }

        public static object get(object owner, string field)
        {
            // This reads only non-public instance fields declared on the runtime type. A wrong
            // name makes GetField return null, so GetValue throws NullReferenceException.
            return owner.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }

        /// <summary>
        /// Polls every 50 ms for up to 10 seconds, and an exception counts as not done. After the
        /// deadline one last call decides: false fails Assert.True, and an exception propagates out
        /// of the test.
        /// </summary>
        public static void waitFor(Func<bool> done)
        {
            var clock = Stopwatch.StartNew();
            while (clock.Elapsed.TotalSeconds < 10)
            {
                try
                {
                    if (done())
                    {
                        return;
                    }
                }
                catch (Exception)
                {
                }
                Thread.Sleep(50);
            }
            Assert.True(done());
        }

        public SocketManager socket
        {
            get { return (SocketManager)get(this.form, "socketManager"); }
        }

        public ImageManager image
        {
            get { return (ImageManager)get(this.form, "imageManager"); }
        }

        public Presentation presentation
        {
            get { return (Presentation)get(this.socket, "presentation"); }
        }

        public bool at(int slide, int click)
        {
            // Inside waitFor, a closed show makes these members throw, so the result counts as
            // false rather than a mismatch.
            var view = (SlideShowView)get(this.socket, "showView");
            return view.CurrentShowPosition == slide && view.GetClickIndex() == click;
        }

        public int strokes(int slide)
        {
            // pptPath is keyed by slide number, and a slide with no entry counts as 0 strokes.
            var paths = (IDictionary)get(this.image, "pptPath");
            return paths.Contains(slide) ? ((ICollection)paths[slide]).Count : 0;
        }

        public bool red(int x, int y)
        {
            // Comparing ARGB values matters here, because a named Color such as Color.Red never
            // equals the unnamed Color that GetPixel returns, even with the same value.
            return this.bitmap.GetPixel(x, y).ToArgb() == Color.Red.ToArgb();
        }

        public bool white(int x, int y)
        {
            return this.bitmap.GetPixel(x, y).ToArgb() == Color.White.ToArgb();
        }

        // an order's JSON, written with ' for "
        public void send(string order)
        {
            // Each order goes on its own line, and Flush pushes it to the server at once. Any '
            // inside the text, in a path for instance, also becomes ".
            this.server.StandardInput.WriteLine(order.Replace('\'', '"'));
            this.server.StandardInput.Flush();
        }

        public static string stroke(string type, int x, int y)
        {
            // For example, stroke("pen", 100, 100) gives the points (90,100), (100,100) and
            // (110,100).
            return "{'type':'" + type + "','color':'rgb(255,0,0)','width':4,'path':[{'x':" + (x - 10) + ",'y':" + y + "},{'x':" + x + ",'y':" + y + "},{'x':" + (x + 10) + ",'y':" + y + "}]}";
        }

        // a red stroke through (x, y) of the phone, (2x, 2y) on the screen
        public void pen(int x, int y)
        {
            this.send("{'actionType':'imageOperate','operate':'pen','points':" + stroke("pen", x, y) + "}");
        }

        public void control(string operate, int page, int click)
        {
            // page and animateIndex are the slide and click that the phone reports as current.
            this.send("{'actionType':'control','operate':'" + operate + "','page':" + page + ",'animateIndex':" + click + "}");
        }

        // opens three slides, the second with two clicks, on a phone half the screen's size
        public void open()
        {
            // File.Create truncates, so each open overwrites the same temp file.
            string file = Path.Combine(Path.GetTempPath(), "PPTControl.Tests.pptx");
            using (var zip = new ZipArchive(File.Create(file), ZipArchiveMode.Create))
            {
                for (int slide = 1; slide <= 3; slide++)
                {
                    using (var writer = new StreamWriter(zip.CreateEntry("ppt/slides/slide" + slide + ".xml").Open()))
                    {
                        // The stub counts clickEffect nodes as clicks, so only slide 2 has any
                        // clicks, exactly two.
                        writer.Write(slide == 2 ? "<p:sld><p:cTn nodeType=\"clickEffect\"/><p:cTn nodeType=\"clickEffect\"/></p:sld>" : "<p:sld/>");
                    }
                }
            }
            // filePath is the temp folder and uploadUrl the name of the file just written in it.
            // pptScreen is the form's full size.
            this.send("{'actionType':'open','filePath':'" + Path.GetTempPath() + "','uploadUrl':'PPTControl.Tests.pptx','screen':{'width':"
                + this.form.Width / 2 + ",'height':" + this.form.Height / 2 + "},'pptScreen':{'width':" + this.form.Width + ",'height':" + this.form.Height + "}}");
            // This waits until the window is shown and the show stands at slide 1, click 0.
            waitFor(() => this.form.Visible && this.at(1, 0));
        }

        public void Dispose()
        {
            // The thread has already ended if a test closed the form or the program ended on its
            // own. Otherwise Close must run on the form's own thread.
            if (this.thread.IsAlive)
            {
                this.form.Invoke(new Action(this.form.Close));
            }
            this.thread.Join(10000);
            if (!this.server.HasExited)
            {
                this.server.Kill();
            }
        }
    }
}
