/*
 * Shows a borderless, top-most window over the whole primary screen in which only non-white pixels
 * appear. It gives that window's Graphics to ImageManager and gives both the ImageManager and the
 * window to SocketManager. Show and hide calls from any thread run on the window's thread, and
 * closing the window calls finish on the SocketManager.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace PPTControl
{
    class MainForm : Form
    {
        private ImageManager imageManager;
        private SocketManager socketManager;
        private bool started;

        public MainForm()
        {
            this.FormBorderStyle = FormBorderStyle.None;
            this.StartPosition = FormStartPosition.Manual;
            this.Bounds = Screen.PrimaryScreen.Bounds;
            this.TopMost = true;
            //白色透明: 清除和橡皮擦都画白色
            this.BackColor = Color.White;
            this.TransparencyKey = Color.White;
            this.imageManager = new ImageManager(this.CreateGraphics(), this.Width, this.Height);
            this.socketManager = new SocketManager(this.imageManager);
            this.socketManager.form = this;
        }

        //socket线程的Show/Hide/Close转到窗口线程
        protected override void SetVisibleCore(bool value)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new Action<bool>(this.SetVisibleCore), value);
                return;
            }
            //启动时隐藏, open时显示
            base.SetVisibleCore(value && this.started);
            // The first call, made when Application.Run shows the form, passes false because
            // started is still false. Every later call passes value through unchanged.
            this.started = true;
        }

        //背景由ImageManager.clear画, 否则会擦掉show()重画的笔迹
        protected override void OnPaintBackground(PaintEventArgs e)
        {
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            this.socketManager.finish();
            base.OnFormClosed(e);
        }
    }
}
