using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace Momentum.Core
{
    /// <summary>
    /// The model's link to its Momentum Workspace project, kept in Extensible Storage on the
    /// project information element, so saving the model or syncing it to central carries the
    /// link to everyone who opens it.
    /// </summary>
    internal static class ProjectLinkStore
    {
        internal sealed class LinkInfo
        {
            public string ProjectId { get; set; }
            public string ProjectName { get; set; }
            public string LinkedBy { get; set; }
        }

        static readonly Guid SchemaId = new Guid("6D1B2E5A-3C4F-4B8E-9A71-0F2D6C8B4E13");

        static Schema GetSchema()
        {
            var schema = Schema.Lookup(SchemaId);
            if (schema != null) return schema;
            var builder = new SchemaBuilder(SchemaId);
            builder.SetSchemaName("MomentumProjectLink");
            builder.AddSimpleField("ProjectId", typeof(string));
            builder.AddSimpleField("ProjectName", typeof(string));
            builder.AddSimpleField("LinkedBy", typeof(string));
            builder.AddSimpleField("LinkedUtc", typeof(string));
            return builder.Finish();
        }

        /// <summary>The stored link, or null (no document, no link, or unreadable).</summary>
        internal static LinkInfo TryRead(Document doc)
        {
            try
            {
                var info = doc?.ProjectInformation;
                if (info == null) return null;
                var entity = info.GetEntity(GetSchema());
                if (entity == null || !entity.IsValid()) return null;
                string id = entity.Get<string>("ProjectId");
                if (string.IsNullOrWhiteSpace(id)) return null;
                return new LinkInfo { ProjectId = id, ProjectName = entity.Get<string>("ProjectName"), LinkedBy = entity.Get<string>("LinkedBy") };
            }
            catch (Exception ex)
            {
                Logger.Warn("Project link could not be read from the model", ex);
                return null;
            }
        }

        /// <summary>Stores the link (a null project id removes it) in its own transaction.</summary>
        internal static bool Write(Document doc, string projectId, string projectName, string linkedBy, out string error)
        {
            error = null;
            var info = doc?.ProjectInformation;
            if (info == null) { error = "Open a project model first."; return false; }
            try
            {
                var schema = GetSchema();
                using (var t = new Transaction(doc, string.IsNullOrEmpty(projectId) ? "Unlink Momentum project" : "Link Momentum project"))
                {
                    t.Start();
                    if (string.IsNullOrEmpty(projectId)) info.DeleteEntity(schema);
                    else
                    {
                        var entity = new Entity(schema);
                        entity.Set("ProjectId", projectId);
                        entity.Set("ProjectName", projectName ?? "");
                        entity.Set("LinkedBy", linkedBy ?? "");
                        entity.Set("LinkedUtc", DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture));
                        info.SetEntity(entity);
                    }
                    t.Commit();
                }
                return true;
            }
            catch (Exception ex)
            {
                Logger.Warn("Project link could not be saved in the model", ex);
                error = "The link couldn't be saved in the model: " + ex.Message;
                return false;
            }
        }
    }
}
