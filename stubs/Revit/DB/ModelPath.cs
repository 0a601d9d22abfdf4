// Stands in for the Revit API (RevitAPI.dll): a model path (a server/central path or a cloud model) and
// the conversion to the text a user sees.
using System;

namespace Autodesk.Revit.DB
{
    public partial class ModelPath
    {
        public ModelPath(string userVisiblePath) { UserVisiblePath = userVisiblePath; }
        public ModelPath(Guid projectGuid, Guid modelGuid) { ProjectGuid = projectGuid; ModelGuid = modelGuid; UserVisiblePath = "Autodesk Docs://" + projectGuid + "/" + modelGuid; }
        internal string UserVisiblePath { get; }
        internal Guid ProjectGuid { get; }
        internal Guid ModelGuid { get; }
        public Guid GetProjectGUID() => ProjectGuid;
        public Guid GetModelGUID() => ModelGuid;
        public bool CloudPath => ModelGuid != Guid.Empty;
    }

    public static partial class ModelPathUtils
    {
        public static string ConvertModelPathToUserVisiblePath(ModelPath path) => path.UserVisiblePath;
    }
}
