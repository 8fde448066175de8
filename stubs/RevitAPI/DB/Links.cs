// Stand-in for the Revit API (RevitAPI.dll), linked models, model paths and file options: not Revit.
// A link names another JSON model file; its document is read when first asked for.
using System.IO;

namespace Autodesk.Revit.DB
{
    public class RevitLinkInstance : Element
    {
        internal string ModelPath;
        internal Transform Placement = Transform.Identity;
        Document _linked;
        /// <summary>
        /// Reads the JSON model on first call and keeps it; a missing file gives null, as an
        /// unloaded link does in Revit.
        /// </summary>
        public Document GetLinkDocument()
        {
            if (_linked == null && File.Exists(ModelPath))
            {
                _linked = ModelFile.Read(ModelPath);
                _linked.IsLinked = true;
            }
            return _linked;
        }
        public Transform GetTotalTransform() => Transform.Identity.Multiply(Placement);   // a copy, as Revit hands out
        public static RevitLinkInstance Create(Document document, ElementId revitLinkTypeId)
        {
            RevitLinkType type = document.GetElement(revitLinkTypeId) as RevitLinkType
                ?? throw new Autodesk.Revit.Exceptions.ArgumentException("No link type " + revitLinkTypeId + " in the document.");
            RevitLinkInstance link = new RevitLinkInstance { ModelPath = type.ModelPath, Name = type.Name, TypeId = type.Id };
            LocationPoint point = new LocationPoint { Owner = link };
            point.SetPoint(XYZ.Zero);
            link.Location = point;
            document.AddNew(link, "RVT Links");
            return link;
        }
        internal override void MoveBy(XYZ translation) { base.MoveBy(translation); Placement = Transform.CreateTranslation(translation).Multiply(Placement); }
        internal override void RotateBy(Transform rotation) { base.RotateBy(rotation); Placement = rotation.Multiply(Placement); }
    }

    public class RevitLinkType : ElementType
    {
        internal string ModelPath;
        // A link type names a model file that exists
        public static LinkLoadResult Create(Document document, ModelPath path, RevitLinkOptions options)
        {
            // options is ignored: the path kept is always full, even when IsRelative is true.
            string file = ModelPathUtils.ConvertModelPathToUserVisiblePath(path);
            if (!File.Exists(file)) return new LinkLoadResult { ElementId = ElementId.InvalidElementId, LoadResult = LinkLoadResultType.LinkNotFound };
            RevitLinkType type = new RevitLinkType { ModelPath = Path.GetFullPath(file), Name = Path.GetFileName(file) };
            document.AddNew(type, "RVT Links");
            return new LinkLoadResult { ElementId = type.Id, LoadResult = LinkLoadResultType.LinkLoaded };
        }
        public LinkedFileStatus GetLinkedFileStatus() => File.Exists(ModelPath) ? LinkedFileStatus.Loaded : LinkedFileStatus.NotFound;
        public ExternalFileReference GetExternalFileReference() => new ExternalFileReference(ModelPath);
        /// <summary>
        /// Unload only records a note, and GetLinkDocument still reads the model, unlike Revit,
        /// which closes an unloaded link's document.
        /// </summary>
        public void Unload(ISaveSharedCoordinatesCallback callback) => Document?.Record("Unloaded link type " + Name);
    }

    public interface ISaveSharedCoordinatesCallback { }

    public enum LinkLoadResultType { LinkLoaded, LinkNotFound }

    public class LinkLoadResult
    {
        public ElementId ElementId { get; internal set; }
        public LinkLoadResultType LoadResult { get; internal set; }
    }

    public class RevitLinkOptions
    {
        public RevitLinkOptions(bool relative) { IsRelative = relative; }
        public bool IsRelative { get; }
    }

    public class ExternalFileReference
    {
        readonly string _path;
        internal ExternalFileReference(string path) { _path = path; }
        public ExternalFileReferenceType ExternalFileReferenceType => ExternalFileReferenceType.RevitLink;
        public ModelPath GetPath() => new ModelPath(_path);
    }

    public class ModelPath
    {
        internal ModelPath(string path) { Path = path; }
        internal string Path { get; }
    }

    public static class ModelPathUtils
    {
        public static ModelPath ConvertUserVisiblePathToModelPath(string path) => new ModelPath(path);
        public static string ConvertModelPathToUserVisiblePath(ModelPath path) => path?.Path ?? "";
    }

    public class WorksetConfiguration
    {
        /// <summary>
        /// Workset and worksharing settings passed here and to the setters below are dropped.
        /// </summary>
        public WorksetConfiguration(WorksetConfigurationOption option) { }
    }

    public class OpenOptions
    {
        public DetachFromCentralOption DetachFromCentralOption { get; set; }
        public bool Audit { get; set; }
        public bool AllowOpeningLocalByWrongUser { get; set; }
        public void SetOpenWorksetsConfiguration(WorksetConfiguration configuration) { }
    }

    public class WorksharingSaveAsOptions
    {
        public bool SaveAsCentral { get; set; }
    }

    public class SaveAsOptions
    {
        public bool OverwriteExistingFile { get; set; }
        public void SetWorksharingOptions(WorksharingSaveAsOptions options) { }
    }
}
