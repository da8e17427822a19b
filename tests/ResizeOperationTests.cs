/*
 * Checks that ResizeOperation turns its aspect flag and target size into an engine resize
 * operation. FrameworkResize exposes the protected CreateOperation so the test can read the
 * result.
 */
using System.Windows;
using ImageProcessLib;
using Xunit;

namespace Elnolin.DeviceOperations.Tests
{
    public class ResizeOperationTests
    {
        [Fact]
        public void CreatesAResizeOperationWithTheAspectRatioAndTheWholePixelSize()
        {
            AssertOperation(new FrameworkResize(true, new Size(320, 240)), true, 320, 240);
            // A width of 1024.7 becomes 1024: the fraction is cut off, not rounded up.
            AssertOperation(new FrameworkResize(false, new Size(1024.7, 768)), false, 1024, 768);
            // The parameterless constructor yields no aspect ratio and a size of 0 by 0.
            AssertOperation(new FrameworkResize(), false, 0, 0);
        }

        private static void AssertOperation(FrameworkResize resize, bool keepAspectRatio, int width, int height)
        {
            var operation = Assert.IsAssignableFrom<INMImageOperationResize>(resize.Create());
            Assert.Equal(keepAspectRatio, operation.KeepAspectRatio);
            Assert.Equal(width, operation.Resolution.cx);
            Assert.Equal(height, operation.Resolution.cy);
        }

        // Does the image framework's part: it asks the operation for its engine operation.
        private sealed class FrameworkResize : ResizeOperation
        {
            public FrameworkResize()
            {
            }

            public FrameworkResize(bool keepAspectRatio, Size targetSize) : base(keepAspectRatio, targetSize)
            {
            }

            public INMImageOperation Create()
            {
                // Passes null as the argument; the tests read only the resize settings of the
                // result.
                return this.CreateOperation(null);
            }
        }
    }
}
