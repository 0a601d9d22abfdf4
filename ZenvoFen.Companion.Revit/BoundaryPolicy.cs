using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace ZenvoFen.Companion.Revit;

/// <summary>
/// What identifies a Revit model to the Companion. A key names the model,
/// not this session: a cloud model by its project and model GUIDs, a
/// workshared model by its central model, a saved local file by its
/// creation GUID and path. Unsaved, detached and family documents have no
/// key, so they cannot be matched.
/// </summary>
internal static class BoundaryPolicy
{
    internal static string? ModelKey(Guid creationGuid, bool isCloud, Guid cloudProjectGuid, Guid cloudModelGuid,
        bool isWorkshared, Guid centralGuid, string? userVisibleCentralPath, string? pathName, bool isDetached, bool isFamily)
    {
        if (isDetached || isFamily)
        {
            return null;
        }
        if (isCloud)
        {
            return cloudProjectGuid == Guid.Empty || cloudModelGuid == Guid.Empty ? null
                : "cloud:" + Hash(cloudProjectGuid.ToString("D") + "|" + cloudModelGuid.ToString("D"));
        }
        if (isWorkshared)
        {
            if (centralGuid != Guid.Empty)
            {
                return "central:" + Hash(centralGuid.ToString("D"));
            }
            return string.IsNullOrWhiteSpace(userVisibleCentralPath) ? null
                : "central:" + Hash(userVisibleCentralPath!.Trim().ToUpperInvariant());
        }
        return string.IsNullOrWhiteSpace(pathName) ? null
            : "file:" + Hash(creationGuid.ToString("D") + "|" + pathName!.Trim().ToUpperInvariant());
    }

    /// <summary>A linked model is known by the host model and the link instance that places it.</summary>
    internal static string LinkedKey(string ownerKey, string linkInstanceUniqueId, string linkedDocumentKey)
        => "link:" + Hash(ownerKey + "|" + linkInstanceUniqueId + "|" + linkedDocumentKey);

    internal static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);

    /// <summary>SHA-256 of the UTF-8 text as 64 lowercase hex digits, as the Companion hashes.</summary>
    internal static string Hash(string value)
    {
        using SHA256 sha = SHA256.Create();
        return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(value)).Select(b => b.ToString("x2", CultureInfo.InvariantCulture)));
    }
}
