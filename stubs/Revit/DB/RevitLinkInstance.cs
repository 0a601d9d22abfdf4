// Stands in for the Revit API (RevitAPI.dll): a placed link of another Revit model, with the linked
// document (null when the link is unloaded) and where it is placed.
namespace Autodesk.Revit.DB
{
    public partial class RevitLinkInstance : Element
    {
        private readonly Transform transform;
        public RevitLinkInstance(Document linked, Transform transform)
        {
            LinkDocument = linked; this.transform = transform;
        }
        public Document LinkDocument { get; set; }
        public Document GetLinkDocument() => LinkDocument;
        public Transform GetTotalTransform() => new Transform(transform);
    }
}
