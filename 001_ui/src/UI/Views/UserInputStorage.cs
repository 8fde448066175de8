namespace RevitPlugin_Solvivo_rest.UI.Views
{
    /// <summary>
    /// What the user answered in the start-up dialogs of this session. <see cref="HasAcceptedTerms"/> is set
    /// by the terms checklist; until then it is false and <c>Run.Command</c> stops before any work.
    /// </summary>
    public static class UserInputStorage
    {
        /// <summary>
        /// Static, so the answer lasts as long as the add-in stays loaded, not per window.
        /// </summary>
        public static bool HasAcceptedTerms { get; set; }
    }
}
