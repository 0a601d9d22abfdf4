// Stands in for the Revit API (RevitAPI.dll): loading a family file into a model. The family takes its
// name from the file; its types are the rows of a type catalog (.txt of the same name beside the file,
// first line the parameter header), or one type named after the family when there is none.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class Family : Element
    {
        internal readonly HashSet<ElementId> SymbolIds = new HashSet<ElementId>();
        public ISet<ElementId> GetFamilySymbolIds() => new HashSet<ElementId>(SymbolIds);
    }

    public partial class FamilySymbol : Element
    {
        public Family Family { get; internal set; }
    }

    public partial class Document
    {
        // False when a family of that name is already in the model (family is then null), as in Revit.
        public bool LoadFamily(string filename, out Family family)
        {
            family = null;
            if (!IsModifiable) throw new InvalidOperationException("Modification of the document is forbidden: no transaction is open.");
            if (!File.Exists(filename)) throw new FileNotFoundException("The family file does not exist.", filename);
            string name = Path.GetFileNameWithoutExtension(filename);
            if (Elements.OfType<Family>().Any(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase))) return false;
            family = new Family { Id = NewElementId(), Name = name };
            Add(family);
            string catalog = Path.ChangeExtension(filename, ".txt");
            var types = File.Exists(catalog)
                ? File.ReadAllLines(catalog).Skip(1).Where(l => l.Trim().Length > 0).Select(l => l.Split(',')[0].Trim().Trim('"')).ToList()
                : new List<string> { name };
            foreach (string type in types)
            {
                var symbol = new FamilySymbol { Id = NewElementId(), Name = type, Family = family };
                Add(symbol);
                family.SymbolIds.Add(symbol.Id);
            }
            return true;
        }
    }
}
