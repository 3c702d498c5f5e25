/*
 * Connects to a Socket.IO server and turns its "order" messages into PowerPoint actions. These
 * open a file as a running slideshow, move between slides and animation clicks, hide or show the
 * slideshow together with an overlay form, and pass pen, eraser, undo and clear requests to
 * ImageManager under the current slide number. Each order is a JSON string whose actionType picks
 * the branch, and any exception it raises is swallowed, so a bad order simply stops part way.
 * Orders other than open are ignored while no presentation is open. The public form field must be
 * set before show, hide or the reconnect limit use it.
 */
using System;
using Quobject.SocketIoClientDotNet.Client;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.PowerPoint;
using System.Windows.Forms;
using PPTControl.Properties;
using System.Runtime.InteropServices;
using System.IO;
using System.Configuration;

namespace PPTControl
{
    class SocketManager
    {

        /// <summary>
        /// Read during construction; a missing key gives null, so ToString throws and the
        /// constructor fails.
        /// </summary>
        public string socketUrl = ConfigurationManager.AppSettings["socketUrl"].ToString();
        public string serverUrl = ConfigurationManager.AppSettings["serverUrl"].ToString();

        public Form form;

        /// <summary>
        /// PowerPoint is started through COM as soon as this object is constructed, before any
        /// order arrives.
        /// </summary>
        Microsoft.Office.Interop.PowerPoint.Application pptApplication = new Microsoft.Office.Interop.PowerPoint.Application();
        private Presentation presentation;
        private SlideShowView showView;
        private Socket socket;
        private ImageManager imageManager;
        private string id = "";
        private int totalSlide;
        /// <summary>
        /// The slide the overlay was last set for; gotoSlide compares against it to skip a needless
        /// reload.
        /// </summary>
        private int lastPage = 1;
        private StreamWriter stream;

        [DllImport("user32.dll", EntryPoint = "SetWindowPos", CharSet = CharSet.Auto)]
        private static extern int SetWindowPos(int hWnd, int hWndInsertAfter, int x, int y, int Width, int Height, int flags);

        public SocketManager(ImageManager imageManager)
        {
            this.imageManager = imageManager;
            this.socket = IO.Socket(this.socketUrl);
            this.initEvent(socket);
        }

        private void initEvent(Socket socket)
        {
            socket.On(Socket.EVENT_CONNECT, (data) =>
            {
                socket.Emit("windowLogin");
            });
            socket.On(Socket.EVENT_RECONNECTING, (number) =>
            {
                // The argument is the reconnect attempt number, so the eleventh attempt closes the
                // form.
                int times = int.Parse(number.ToString());
                if (times > 10)
                {
                    this.form.Close();
                }
            });
            socket.On("connected", (data) =>
            {
                id = data.ToString();
            });
            socket.On("order", (data) =>
            {
                // Any failure, such as a missing field or a COM error, is dropped here, and steps
                // already taken are not undone.
                try
                {
                    this.orderExecute(data.ToString());
                }
                catch (Exception)
                {
                }
            });
        }

        private void orderExecute(string data)
        {
            var json = (JObject)JsonConvert.DeserializeObject(data);
            string actionType = json["actionType"].ToString();
            // With no presentation there is no slideshow view to act on, so only open gets
            // through.
            if (actionType != "open" && presentation == null)
            {
                return;
            }
            //open control imageOperate 时自动显示PPT
            if ("open,control,imageOperate".IndexOf(actionType) > 0)
            {
                this.show();
            }
            switch (actionType)
            {
                case "open":
                    this.open(json);
                    break;
                case "control":
                    this.control(json);
                    break;
                case "imageOperate":
                    this.imageOperate(json);
                    break;
                case "close":
                    // Closing also wipes every page's strokes, so a later open starts with a blank
                    // overlay.
                    this.presentation.Close();
                    this.presentation = null;
                    this.imageManager.reset();
                    //停止播放自动清除绘图
                    break;
                case "hide":
                    this.hide();
                    break;
                case "show":
                    this.show();
                    break;
            }
        }

        private void show()
        {
            if (!this.form.Visible)
            {
                // Brings the slideshow window to the top without moving or resizing it
                // (SWP_NOSIZE, SWP_NOMOVE, SWP_SHOWWINDOW), then shows the overlay with the
                // strokes stored for the current slide.
                SetWindowPos(this.presentation.SlideShowWindow.HWND, 0, 0, 0, 0, 0, 0x0001 | 0x0002 | 0x0040);
                this.presentation.SlideShowWindow.Activate();
                this.form.Show();
                this.imageManager.reload(this.showView.CurrentShowPosition);
            }
        }

        private void hide()
        {
            if (this.form.Visible)
            {
                // Hides the slideshow window (SWP_HIDEWINDOW) without moving or resizing it,
                // together with the overlay.
                SetWindowPos(this.presentation.SlideShowWindow.HWND, 0, 0, 0, 0, 0, 0x0001 | 0x0002 | 0x0080);
                this.form.Hide();
            }
        }

        private void open(JObject action)
        {
            this.imageManager.reset();
            // The full path is filePath with uploadUrl appended.
            string filePath = action["filePath"].ToString() + action["uploadUrl"].ToString();
            // Opened read-only, untitled and without a document window; the slideshow is then
            // started. show and the slide count depend on that slideshow.
            presentation = pptApplication.Presentations.Open(filePath, MsoTriState.msoTrue, MsoTriState.msoTrue, MsoTriState.msoFalse);
            presentation.SlideShowSettings.Run();
            totalSlide = presentation.Slides.Count;
            showView = presentation.SlideShowWindow.View;
            this.show();
            this.setImageParam(action);
        }

        private void setImageParam(JObject action)
        {
            //图片坐标偏移
            int screenWidth = this.imageManager.screenWidth;
            int screenHeight = this.imageManager.screenHeight;
            int pptWidth = screenWidth;
            int pptHeight = screenHeight;
            // A field that fails to parse keeps the local screen size for it and all later fields.
            // If nothing parses, both sizes equal the local screen, which gives rate 1 and zero
            // offsets.
            try
            {
                screenWidth = Int32.Parse(action["screen"]["width"].ToString());
                screenHeight = Int32.Parse(action["screen"]["height"].ToString());
                pptWidth = Int32.Parse(action["pptScreen"]["width"].ToString());
                pptHeight = Int32.Parse(action["pptScreen"]["height"].ToString());
            }
            catch (Exception)
            {

            }
            imageManager.setMobileScreen(screenWidth, screenHeight, pptWidth, pptHeight);
        }

        private void control(JObject action)
        {
            string operate = action["operate"].ToString();
            // Records the slide before moving, so gotoSlide can tell whether the slide changed.
            lastPage = this.showView.CurrentShowPosition;
            switch (operate)
            {
                case "to":
                    this.gotoSlide(action);
                    break;
                case "next":
                    this.next(action);
                    break;
                case "prev":
                    this.prev(action);
                    break;
            }
        }

        private void next(JObject action)
        {
            int page = 1;
            int animate = 0;
            int pos = this.showView.CurrentShowPosition;
            int animatePos = this.showView.GetClickIndex();
            try
            {
                // A missing field throws before TryParse, which keeps the defaults page 1 and
                // animate 0; a non-numeric field makes TryParse set the value to 0.
                Int32.TryParse(action["page"].ToString(), out page);
                Int32.TryParse(action["animateIndex"].ToString(), out animate);
            }
            catch (Exception)
            {

            }
            if (page > 0 && page != pos)
            {
                this.showView.GotoSlide(page, Microsoft.Office.Core.MsoTriState.msoTrue);
                this.lastPage = page;
            }
            //首动画为自动动画
            if (this.showView.FirstAnimationIsAutomatic())
            {
                // An automatic first animation is not counted as a click, so the sender's click
                // index is shifted down by one.
                animate--;
            }
            // On the last slide, an index before or past the clicks means there is nothing to
            // advance to, so nothing happens.
            if (page == totalSlide && (animate<0 || animate>=this.showView.GetClickCount()))
            {
                
            }
            else
            {
                if (animate >= 0 && animate != animatePos)
                {
                    this.showView.GotoClick(animate);
                }
                if (page != totalSlide)
                {
                    // When the last click is reached or the index is negative, Next leaves the
                    // slide, so the next page's strokes are painted ahead of it. Example: slide 3
                    // with 2 clicks and animate 2 reloads page 4.
                    if (animate == this.showView.GetClickCount() || animate<0)
                    {
                        this.imageManager.reload(page + 1);
                    }
                }
                this.showView.Next();
            }
        }

        private void prev(JObject action)
        {
            int page = 1;
            int animate = 0;
            int pos = this.showView.CurrentShowPosition;
            int animatePos = this.showView.GetClickIndex();
            try
            {
                Int32.TryParse(action["page"].ToString(), out page);
                Int32.TryParse(action["animateIndex"].ToString(), out animate);
            }
            catch (Exception)
            {

            }
            // At the first click of slide 1 there is nothing to go back to.
            if (page == pos && pos == 1 && animatePos == 0)
            {

            }
            else
            {
                if (page > 0 && page != pos)
                {
                    this.showView.GotoSlide(page, Microsoft.Office.Core.MsoTriState.msoTrue);
                    this.lastPage = page;
                }
                //首动画为自动动画
                if (this.showView.FirstAnimationIsAutomatic())
                {
                    animate--;
                }
                if (animate >= 0 && animate != animatePos)
                {
                    this.showView.GotoClick(animate);
                }
                if (page != 1)
                {
                    // At the first click Previous leaves the slide, so the strokes of page - 1 are
                    // loaded first.
                    if (animate <= 0)
                    {
                        this.imageManager.reload(page - 1);
                    }
                }
                this.showView.Previous();
            }
        }

        private void gotoSlide(JObject action)
        {
            int page = 1;
            int animate = 0;
            try
            {
                Int32.TryParse(action["page"].ToString(), out page);
                Int32.TryParse(action["animateIndex"].ToString(), out animate);
            }
            catch (Exception)
            {

            }
            this.showView.GotoSlide(page, Microsoft.Office.Core.MsoTriState.msoTrue);
            // A negative index leaves the slide at the click GotoSlide chose.
            if (animate >= 0)
            {
                this.showView.GotoClick(animate);
            }
            if (page != this.lastPage)
            {
                this.imageManager.reload(page);
            }
            this.lastPage = page;
        }

        private void imageOperate(JObject action)
        {
            string operate = action["operate"].ToString();
            // Strokes are filed under the slide shown now, matching the key that show and reload
            // use.
            int pos = this.showView.CurrentShowPosition;
            switch (operate)
            {
                case "pen":
                case "eraser":
                    this.imageManager.draw(action, pos);
                    break;
                case "cancel":
                    this.imageManager.cancel(pos);
                    break;
                case "empty":
                    this.imageManager.empty(pos);
                    break;
            }
        }

        public void finish()
        {
            // Only the socket is closed; an open presentation is left running.
            this.socket.Close();
        }
    }
}
