// Stands in for the Revit API (RevitAPI.dll): a placed link of another Revit model, with the linked
// document (null when the link is unloaded) and where it is placed.
namespace Autodesk.Revit.DB
{
    public partial class RevitLinkInstance : Element
    {
        private readonly Document linked;
        private readonly Transform transform;
        public RevitLinkInstance(Document linked, Transform transform)
        {
            this.linked = linked; this.transform = transform;
        }
        public Document GetLinkDocument() => linked;
        public Transform GetTotalTransform() => new Transform(transform);
    }
}
