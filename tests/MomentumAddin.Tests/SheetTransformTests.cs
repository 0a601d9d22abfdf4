using Momentum.Core;
using Xunit;

namespace MomentumAddin.Tests
{
    public class SheetTransformTests
    {
        [Fact]
        public void PaperPointMapsThroughTheViewportIntoTheModel()
        {
            var model = new SheetModel();

            var centre = SheetTransform.PaperToModel(model.Sheet, 0.5, 0.5);
            Assert.Equal(model.Plan.Id, centre.ViewId);
            Assert.Equal(100, centre.ModelPoint.X, 6);
            Assert.Equal(50, centre.ModelPoint.Y, 6);

            // 0.4 from the top of a 2 ft sheet is 1.2 ft up: 0.2 ft of paper = 9.6 ft of model.
            var hit = SheetTransform.PaperToModel(model.Sheet, 0.55, 0.4);
            Assert.Equal(107.2, hit.ModelPoint.X, 6);
            Assert.Equal(59.6, hit.ModelPoint.Y, 6);
        }

        [Fact]
        public void PointInsideTheViewportBoxButOutsideItsCropIsNoHit()
        {
            var model = new SheetModel();

            Assert.Null(SheetTransform.PaperToModel(model.Sheet, 0.6, 0.4));   // model x 114.4 is beyond the crop at 110
            Assert.Null(SheetTransform.PaperToModel(model.Sheet, 0.1, 0.5));   // on the sheet's border, no viewport
        }
    }
}
