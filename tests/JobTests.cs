/*
 * Each test builds a Harness, which using disposes, and drives the program only through orders
 * sent via the stub server. Orders travel asynchronously through the server and the program's
 * socket thread, so effects are checked with Harness.waitFor. Assert is used directly only on
 * state that the Harness constructor or open has already waited for. Pixel checks use doubled
 * coordinates because open declares a phone half the screen's size: pen(100, 100) is checked at
 * (200, 200).
 */
using System;
using Xunit;

namespace PPTControl.Tests
{
    // One test a job of ../shared/JOBS.md, each order sent on the stub server as a phone's.
    public class JobTests
    {
        [Fact]
        public void startLogsInHidden()
        {
            using (var program = new Harness())
            {
                // The window is still hidden because the first SetVisibleCore call passes false
                // until an open arrives.
                Assert.False(program.form.Visible);
                Assert.NotEqual("", Harness.get(program.socket, "id"));
            }
        }

        [Fact]
        public void openRunsTheShowOverTheWindow()
        {
            using (var program = new Harness())
            {
                program.open();
                // totalSlide matches the three slides that open writes.
                Assert.Equal(3, Harness.get(program.socket, "totalSlide"));
            }
        }

        [Fact]
        public void controlMovesTheShowAndRedrawsTheSlide()
        {
            using (var program = new Harness())
            {
                program.open();
                program.pen(100, 100);
                Harness.waitFor(() => program.red(200, 200));
                program.control("next", 1, 0);
                // Moving to slide 2 must wipe slide 1's stroke from the screen.
                Harness.waitFor(() => program.at(2, 0) && program.white(200, 200));
                // Slide 2 still has clicks left, so next advances the click instead of the slide.
                program.control("next", 2, 0);
                Harness.waitFor(() => program.at(2, 1));
                program.control("to", 3, 0);
                Harness.waitFor(() => program.at(3, 0));
                //the last slide: next stays, prev goes to the last click of slide 2
                program.control("next", 3, 0);
                program.control("prev", 3, 0);
                // From click 0 of slide 3, prev lands on slide 2's last click, its second.
                Harness.waitFor(() => program.at(2, 2));
                program.control("prev", 2, 0);
                // Back on slide 1, its earlier stroke is drawn again.
                Harness.waitFor(() => program.at(1, 0) && program.red(200, 200));
            }
        }

        [Fact]
        public void penDrawsAScaledStroke()
        {
            using (var program = new Harness())
            {
                program.open();
                program.pen(100, 100);
                //width 4 on the phone is 8 on the screen
                Harness.waitFor(() => program.strokes(1) == 1 && program.red(200, 203) && program.white(200, 207));
                //a tap is a stroke of one point
                program.send("{'actionType':'imageOperate','operate':'pen','points':{'type':'pen','color':'rgb(255,0,0)','width':4,'path':[{'x':300,'y':300}]}}");
                Harness.waitFor(() => program.strokes(1) == 2);
            }
        }

        [Fact]
        public void cancelRemovesTheLastStroke()
        {
            using (var program = new Harness())
            {
                program.open();
                program.pen(100, 100);
                program.pen(100, 300);
                Harness.waitFor(() => program.strokes(1) == 2);
                program.send("{'actionType':'imageOperate','operate':'cancel'}");
                // cancel removed the later stroke, drawn at (200, 600) on screen, and kept the
                // first.
                Harness.waitFor(() => program.strokes(1) == 1 && program.red(200, 200) && program.white(200, 600));
            }
        }

        [Fact]
        public void emptyClearsTheSlide()
        {
            using (var program = new Harness())
            {
                program.open();
                program.pen(100, 100);
                Harness.waitFor(() => program.strokes(1) == 1);
                program.send("{'actionType':'imageOperate','operate':'empty'}");
                // empty both drops slide 1's stored strokes and paints over them in white.
                Harness.waitFor(() => program.strokes(1) == 0 && program.white(200, 200));
            }
        }

        [Fact]
        public void closeEndsTheShowAndDropsAllStrokes()
        {
            using (var program = new Harness())
            {
                program.open();
                program.pen(100, 100);
                program.control("next", 1, 0);
                program.pen(100, 100);
                // Waiting for the slide 2 stroke shows that every earlier order has arrived too.
                Harness.waitFor(() => program.strokes(2) == 1);
                // The presentation is captured while it is still open, so the assertion after
                // close checks this same object.
                var presentation = program.presentation;
                program.send("{'actionType':'close'}");
                Harness.waitFor(() => program.strokes(1) + program.strokes(2) == 0);
                // The stub throws here once Close has dropped the running show.
                Assert.Throws<InvalidOperationException>(() => presentation.SlideShowWindow);
            }
        }

        [Fact]
        public void hideAndShowTheWindow()
        {
            using (var program = new Harness())
            {
                program.open();
                program.pen(100, 100);
                program.send("{'actionType':'hide'}");
                Harness.waitFor(() => !program.form.Visible);
                // Wiping the bitmap while hidden means any red after show can only come from a
                // redraw.
                program.image.clear();
                program.send("{'actionType':'show'}");
                Harness.waitFor(() => program.form.Visible && program.red(200, 200));
                //a stroke shows a hidden window too
                program.send("{'actionType':'hide'}");
                Harness.waitFor(() => !program.form.Visible);
                // A pen order on a hidden window must make it visible again.
                program.pen(100, 300);
                Harness.waitFor(() => program.form.Visible);
            }
        }

        [Fact]
        public void losingTheServerEndsTheProgram()
        {
            using (var program = new Harness())
            {
                program.server.Kill();
                // The program's thread must end by itself, with up to 120 seconds allowed after
                // the server dies.
                Assert.True(program.thread.Join(TimeSpan.FromSeconds(120)));
            }
        }

        [Fact]
        public void closingTheWindowClosesTheSocket()
        {
            using (var program = new Harness())
            {
                // The socket is read before closing because the form and its thread are gone
                // afterwards.
                object socket = Harness.get(program.socket, "socket");
                program.form.Invoke(new Action(program.form.Close));
                Assert.True(program.thread.Join(10000));
                Assert.False((bool)Harness.get(socket, "Connected"));
            }
        }

        [Fact]
        public void badOrdersAreDroppedAndTheNextGoodOneWorks()
        {
            using (var program = new Harness())
            {
                //nothing but open before a presentation is open
                program.pen(100, 100);
                program.send("not json");
                program.send("{'actionType':'open','filePath':'/nowhere/','uploadUrl':'missing.pptx'}");
                program.open();
                // This is a cancel on a slide with no strokes, then a pen order with no points and
                // a to order with a non-numeric page.
                program.send("{'actionType':'imageOperate','operate':'cancel'}");
                program.send("{'actionType':'imageOperate','operate':'pen'}");
                program.send("{'actionType':'control','operate':'to','page':'x'}");
                program.pen(100, 100);
                // Exactly one stroke shows that the pen sent before open was not kept.
                Harness.waitFor(() => program.strokes(1) == 1 && program.red(200, 200));
            }
        }
    }
}
