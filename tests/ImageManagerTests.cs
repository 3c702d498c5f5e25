/*
 * Tests ImageManager on its own, with no server or window, by drawing into a bitmap and reading
 * back pixel colours. order wraps Harness.stroke in a points object, the same shape that an
 * imageOperate order carries.
 */
using System.Drawing;
using Newtonsoft.Json.Linq;
using Xunit;

namespace PPTControl.Tests
{
    public class ImageManagerTests
    {
        private static JObject order(string type, int x, int y)
        {
            return JObject.Parse("{'points':" + Harness.stroke(type, x, y) + "}");
        }

        [Theory]
        //a portrait phone wider than the show, on a screen taller than it
        [InlineData(360, 800, 1280, 1024, 400, 100, 640, 352)]
        //a landscape phone narrower than the show, on a screen wider than it
        [InlineData(800, 600, 1600, 720, 400, 300, 800, 360)]
        public void penLandsOnTheScaledPoint(int phoneWidth, int phoneHeight, int width, int height, int x, int y, int screenX, int screenY)
        {
            var bitmap = new Bitmap(width, height);
            var image = new ImageManager(Graphics.FromImage(bitmap), width, height);
            // Both cases use 1280x720 as the third and fourth arguments. Only the phone and screen
            // sizes vary, and the expected pixel is the one each case asserts.
            image.setMobileScreen(phoneWidth, phoneHeight, 1280, 720);
            image.draw(order("pen", x, y), 1);
            Assert.Equal(Color.Red.ToArgb(), bitmap.GetPixel(screenX, screenY).ToArgb());
        }

        [Fact]
        public void eraserDrawsWhiteAndReloadDrawsOnlyThatSlide()
        {
            var bitmap = new Bitmap(200, 200);
            var image = new ImageManager(Graphics.FromImage(bitmap), 200, 200);
            image.draw(order("pen", 50, 50), 1);
            image.draw(order("pen", 50, 150), 1);
            // The eraser stroke follows the same path as the first pen stroke and leaves white
            // there.
            image.draw(order("eraser", 50, 50), 1);
            Assert.Equal(Color.White.ToArgb(), bitmap.GetPixel(50, 50).ToArgb());
            image.draw(order("pen", 150, 150), 2);
            // After reload(1), the slide 2 stroke at (150,150) is gone and slide 1's strokes are
            // drawn again. The replayed eraser comes after its pen, so (50,50) stays white.
            image.reload(1);
            Assert.Equal(Color.Red.ToArgb(), bitmap.GetPixel(50, 150).ToArgb());
            Assert.Equal(Color.White.ToArgb(), bitmap.GetPixel(50, 50).ToArgb());
            Assert.Equal(Color.White.ToArgb(), bitmap.GetPixel(150, 150).ToArgb());
        }
    }
}
