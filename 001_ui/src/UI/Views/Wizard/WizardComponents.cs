using System;
using System.Windows;
using System.Windows.Controls;

namespace RevitPlugin_Solvivo_rest.UI.Views.Wizard
{
    /// <summary>
    /// Global Wizard state manager - tracks background operation states
    /// </summary>
    public static class WizardEventManager
    {
        /// <summary>
        /// Global flag to track if MHAT operation is currently running in the background.
        /// </summary>
        public static bool IsMHATRunning { get; set; } = false;
    }

    /// <summary>
    /// Information about a single Wizard step
    /// </summary>
    public class WizardStepInfo
    {
        /// <summary>
        /// Unique step identifier
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// Step title
        /// </summary>
        public string Title { get; set; }

        /// <summary>
        /// Subtitle/description
        /// </summary>
        public string Subtitle { get; set; }

        /// <summary>
        /// Original subtitle (preserved for reset)
        /// </summary>
        public string OriginalSubtitle { get; set; }

        /// <summary>
        /// Whether the step is complete
        /// </summary>
        public bool IsComplete { get; set; }

        /// <summary>
        /// Whether the step is currently expanded
        /// </summary>
        public bool IsExpanded { get; set; }

        /// <summary>
        /// Whether this step is locked (waiting for previous step)
        /// </summary>
        public bool IsLocked { get; set; } = true;

        /// <summary>
        /// Whether this step can be skipped
        /// </summary>
        public bool IsSkippable { get; set; }

        /// <summary>
        /// Whether this step was skipped
        /// </summary>
        public bool WasSkipped { get; set; }

        /// <summary>
        /// Card element reference
        /// </summary>
        public Border CardElement { get; set; }

        /// <summary>
        /// Content element reference
        /// </summary>
        public Border ContentElement { get; set; }

        /// <summary>
        /// Expand/collapse icon element reference
        /// </summary>
        public TextBlock ExpandIconElement { get; set; }

        /// <summary>
        /// Status icon element reference
        /// </summary>
        public Border StatusIconElement { get; set; }

        /// <summary>
        /// Status text element reference
        /// </summary>
        public TextBlock StatusTextElement { get; set; }

        /// <summary>
        /// Subtitle element reference (for dynamic updates)
        /// </summary>
        public TextBlock SubtitleElement { get; set; }

        /// <summary>
        /// Step number element reference (for dynamic updates)
        /// </summary>
        public TextBlock NumberElement { get; set; }

        /// <summary>
        /// Step number circle element reference (for dynamic updates)
        /// </summary>
        public Border NumberCircleElement { get; set; }

        /// <summary>
        /// Step header border element reference (for dynamic updates)
        /// </summary>
        public Border HeaderElement { get; set; }

        /// <summary>
        /// Action to execute when entering this step
        /// </summary>
        public Action OnEnter { get; set; }

        /// <summary>
        /// Action to execute when exiting this step
        /// </summary>
        public Action OnExit { get; set; }

        /// <summary>
        /// Action to execute when this step completes
        /// </summary>
        public Action OnComplete { get; set; }

        /// <summary>
        /// Action to execute when this step is skipped
        /// </summary>
        public Action OnSkip { get; set; }

        /// <summary>
        /// Function to check if user can proceed from this step
        /// </summary>
        public Func<bool> CanProceed { get; set; }

        /// <summary>
        /// Function to get custom button text for this step
        /// </summary>
        public Func<string> GetButtonText { get; set; }

        public WizardStepInfo()
        {
            // The lambda reads IsComplete of this instance, so its Target is this step; Clone
            // relies on that to tell the default check apart from a custom one.
            CanProceed = () => IsComplete;
            // UpdateButtonState falls back to the same text when this delegate is set to null.
            GetButtonText = () => "Continue →";
        }

        /// <summary>
        /// Chains to the parameterless constructor so the default CanProceed and GetButtonText are
        /// installed before the fields are set.
        /// </summary>
        public WizardStepInfo(string id, string title, string subtitle) : this()
        {
            Id = id;
            Title = title;
            Subtitle = subtitle;
            // Captured once here; later changes to Subtitle leave it alone, so Reset can restore
            // the text passed at construction.
            OriginalSubtitle = subtitle;
        }

        /// <summary>
        /// Reset the step to initial state
        /// </summary>
        public void Reset()
        {
            // Only flags and Subtitle are restored; IsLocked and the bound UI elements are left as
            // they are, so callers that need the locked, collapsed look must apply it themselves.
            IsComplete = false;
            IsExpanded = false;
            WasSkipped = false;
            Subtitle = OriginalSubtitle;
        }

        /// <summary>
        /// Clone this step info for reuse
        /// </summary>
        public WizardStepInfo Clone()
        {
            // UI element references are not copied, so the clone starts unbound with null
            // elements; the manager null-checks every element, so an unbound clone can still be
            // navigated. Delegates are shared, so a custom handler that captures the source step
            // keeps acting on the source.
            var clone = new WizardStepInfo
            {
                Id = this.Id,
                Title = this.Title,
                Subtitle = this.Subtitle,
                OriginalSubtitle = this.OriginalSubtitle,
                IsSkippable = this.IsSkippable,
                IsLocked = this.IsLocked,
                // IsComplete, IsExpanded and WasSkipped are deliberately not copied
                OnEnter = this.OnEnter,
                OnExit = this.OnExit,
                OnComplete = this.OnComplete,
                OnSkip = this.OnSkip,
                GetButtonText = this.GetButtonText
            };
            // The default proceed check is bound to its own step, so the clone keeps its own default
            if (this.CanProceed?.Target != this)
                clone.CanProceed = this.CanProceed;
            // A null CanProceed on the source is not copied either, so the clone keeps its own
            // default check.
            return clone;
        }
    }
}
