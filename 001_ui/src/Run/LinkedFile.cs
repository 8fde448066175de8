using Autodesk.Revit.DB;

namespace Run
{
    /// <summary>
    /// A Revit link of the host model: where its file is, where it sits in the host and the model path to open it with.
    /// </summary>
    public class LinkedFile
    {
        /// <summary>
        /// User-visible path of the linked file.
        /// </summary>
        public string filePath;

        /// <summary>
        /// Total transform of the link instance in the host model.
        /// </summary>
        public Transform Transform;

        private ModelPath modelPath;

        /// <summary>
        /// Model path used to open the link; made from <see cref="filePath"/> when none was given.
        /// </summary>
        public ModelPath ModelPath
        {
            get
            {
                // The path is converted once and cached, so later changes to filePath do not
                // refresh it. A null or blank filePath gives null.
                if (modelPath == null && !string.IsNullOrWhiteSpace(filePath))
                    modelPath = ModelPathUtils.ConvertUserVisiblePathToModelPath(filePath);
                return modelPath;
            }
            // An explicit value takes precedence over the derived one. Setting null makes the next
            // get derive it again.
            set { modelPath = value; }
        }

        public override string ToString()
        {
            return filePath;
        }
    }
}
