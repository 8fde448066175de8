using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace RevitPlugin_Solvivo_rest.UI.Views.Wizard
{
    /// <summary>
    /// Manages wizard step states, transitions, and button behavior.
    /// Handles accordion-style expand/collapse of steps.
    /// </summary>
    public class WizardStepManager
    {
        #region Private Fields

        /// <summary>
        /// List order is display order; step numbers and CurrentStepIndex are both derived from
        /// positions in this list.
        /// </summary>
        private readonly List<WizardStepInfo> _steps = new List<WizardStepInfo>();
        /// <summary>
        /// Stays 0 on an empty list, which is why CurrentStep checks Count as well as the range.
        /// </summary>
        private int _currentStepIndex = 0;
        private readonly Window _parentWindow;

        // Brushes - will be set from window resources or defaults
        private SolidColorBrush _accentBrush;
        private SolidColorBrush _successBrush;
        private SolidColorBrush _warningBrush;
        private SolidColorBrush _bgInfoBrush;
        private SolidColorBrush _textMediumBrush;
        private SolidColorBrush _lockedBgBrush;
        private SolidColorBrush _lockedTextBrush;

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets all registered wizard steps.
        /// </summary>
        public IReadOnlyList<WizardStepInfo> Steps => _steps.AsReadOnly();

        /// <summary>
        /// Gets the current step index (zero-based).
        /// </summary>
        public int CurrentStepIndex => _currentStepIndex;

        /// <summary>
        /// Gets the current step info.
        /// </summary>
        public WizardStepInfo CurrentStep => _steps.Count > 0 && _currentStepIndex < _steps.Count ? _steps[_currentStepIndex] : null;

        /// <summary>
        /// Gets the total number of steps.
        /// </summary>
        public int TotalSteps => _steps.Count;

        /// <summary>
        /// Gets whether all steps are complete or skipped.
        /// </summary>
        public bool AllStepsComplete => _steps.All(s => s.IsComplete || s.WasSkipped);

        /// <summary>
        /// Gets whether currently on the last step.
        /// </summary>
        public bool IsOnLastStep => _currentStepIndex == _steps.Count - 1;

        /// <summary>
        /// Gets whether currently on the first step.
        /// </summary>
        public bool IsOnFirstStep => _currentStepIndex == 0;

        #endregion

        #region Events

        /// <summary>
        /// Event raised when the current step changes.
        /// </summary>
        public event EventHandler<StepChangedEventArgs> StepChanged;

        /// <summary>
        /// Event raised when all steps are complete.
        /// </summary>
        public event EventHandler AllCompleted;

        /// <summary>
        /// Event raised when button state should be updated.
        /// </summary>
        public event EventHandler<ButtonStateEventArgs> ButtonStateChanged;

        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of WizardStepManager.
        /// </summary>
        /// <param name="parentWindow">The parent window containing the wizard steps.</param>
        public WizardStepManager(Window parentWindow)
        {
            _parentWindow = parentWindow;
            InitializeBrushes();
        }

        private void InitializeBrushes()
        {
            // Try to get brushes from window resources, fall back to defaults
            try
            {
                // A missing key or a resource that is not a SolidColorBrush throws, and the catch
                // then replaces all five brushes, including any that were found.
                _accentBrush = (SolidColorBrush)_parentWindow.FindResource("CalvefenAccent");
                _successBrush = (SolidColorBrush)_parentWindow.FindResource("CalvefenSuccess");
                _warningBrush = (SolidColorBrush)_parentWindow.FindResource("CalvefenWarning");
                _bgInfoBrush = (SolidColorBrush)_parentWindow.FindResource("CalvefenBgInfo");
                _textMediumBrush = (SolidColorBrush)_parentWindow.FindResource("CalvefenTextMedium");
            }
            catch
            {
                // Fallback colors
                _accentBrush = new SolidColorBrush(Color.FromRgb(79, 70, 229));      // #4F46E5
                _successBrush = new SolidColorBrush(Color.FromRgb(34, 197, 94));     // #22C55E
                _warningBrush = new SolidColorBrush(Color.FromRgb(234, 179, 8));     // #EAB308
                _bgInfoBrush = new SolidColorBrush(Color.FromRgb(238, 242, 255));    // #EEF2FF
                _textMediumBrush = new SolidColorBrush(Color.FromRgb(100, 116, 139)); // #64748B
            }

            // The locked colours are never read from resources, so a theme cannot override them.
            _lockedBgBrush = new SolidColorBrush(Color.FromRgb(226, 232, 240));   // #E2E8F0
            _lockedTextBrush = new SolidColorBrush(Color.FromRgb(100, 116, 139)); // #64748B
        }

        #endregion

        #region Step Registration

        /// <summary>
        /// Registers a wizard step.
        /// </summary>
        public void RegisterStep(WizardStepInfo step)
        {
            // Ids are not checked for duplicates; every lookup by Id acts on the first match.
            _steps.Add(step);
            UpdateStepNumbers();
        }

        /// <summary>
        /// Inserts a step at a specific position.
        /// </summary>
        public void InsertStep(int index, WizardStepInfo step)
        {
            // Out-of-range positions are clamped, not rejected: -3 becomes 0, and 10 on a
            // four-step list becomes 4, which appends.
            if (index < 0) index = 0;
            if (index > _steps.Count) index = _steps.Count;

            _steps.Insert(index, step);
            UpdateStepNumbers();

            // Adjust current step index if needed
            if (_currentStepIndex >= index)
                _currentStepIndex++;
        }

        /// <summary>
        /// Inserts a step after a specific step ID.
        /// </summary>
        public void InsertStepAfter(string afterStepId, WizardStepInfo step)
        {
            int index = _steps.FindIndex(s => s.Id == afterStepId);
            // An unknown Id appends instead of failing; InsertStepBefore prepends in the same
            // case.
            if (index >= 0)
                InsertStep(index + 1, step);
            else
                RegisterStep(step); // Fall back to appending
        }

        /// <summary>
        /// Inserts a step before a specific step ID.
        /// </summary>
        public void InsertStepBefore(string beforeStepId, WizardStepInfo step)
        {
            int index = _steps.FindIndex(s => s.Id == beforeStepId);
            if (index >= 0)
                InsertStep(index, step);
            else
                InsertStep(0, step); // Fall back to prepending
        }

        /// <summary>
        /// Removes a step by ID.
        /// </summary>
        public bool RemoveStep(string stepId)
        {
            int index = _steps.FindIndex(s => s.Id == stepId);
            if (index >= 0)
            {
                _steps.RemoveAt(index);
                UpdateStepNumbers();

                // Adjust current step index if needed
                if (_currentStepIndex >= index && _currentStepIndex > 0)
                    _currentStepIndex--;

                return true;
            }
            return false;
        }

        /// <summary>
        /// Gets a step by ID.
        /// </summary>
        public WizardStepInfo GetStep(string stepId)
        {
            return _steps.FirstOrDefault(s => s.Id == stepId);
        }

        /// <summary>
        /// Gets a step by index.
        /// </summary>
        public WizardStepInfo GetStepAt(int index)
        {
            return index >= 0 && index < _steps.Count ? _steps[index] : null;
        }

        private void UpdateStepNumbers()
        {
            for (int i = 0; i < _steps.Count; i++)
            {
                // Only the text is renumbered; steps without a bound number element are skipped.
                if (_steps[i].NumberElement != null)
                    _steps[i].NumberElement.Text = (i + 1).ToString();
            }
        }

        #endregion

        #region Navigation

        /// <summary>
        /// Navigates to the next step.
        /// </summary>
        /// <returns>True if navigation was successful.</returns>
        public bool GoToNext()
        {
            var currentStep = CurrentStep;
            if (currentStep == null)
                return false;

            // Check if current step can proceed (unless it was skipped)
            if (!currentStep.WasSkipped && currentStep.CanProceed != null && !currentStep.CanProceed())
                return false;

            // If on last step, can't go next
            if (_currentStepIndex >= _steps.Count - 1)
                return false;

            // Call exit handler
            currentStep.OnExit?.Invoke();

            // Store previous index for event
            int previousIndex = _currentStepIndex;

            // Collapse current step
            CollapseStep(currentStep);

            // Move to next step
            _currentStepIndex++;

            // Get new current step
            var newStep = CurrentStep;

            // Unlock and expand new step
            UnlockStep(newStep);
            // Unlocking happens here and in Initialize only; steps stay unlocked after they are
            // left, which is what later lets GoToStep jump back to them.
            ExpandStep(newStep);

            // Call enter handler
            newStep.OnEnter?.Invoke();

            // Fire step changed event
            OnStepChanged(previousIndex, _currentStepIndex);

            // Update button state
            UpdateButtonState();

            return true;
        }

        /// <summary>
        /// Navigates to the previous step.
        /// </summary>
        /// <returns>True if navigation was successful.</returns>
        public bool GoToPrevious()
        {
            // Going back runs no proceed check on the step being left.
            if (_currentStepIndex <= 0)
                return false;

            var currentStep = CurrentStep;

            // Call exit handler
            currentStep?.OnExit?.Invoke();

            int previousIndex = _currentStepIndex;

            // Collapse current step
            CollapseStep(currentStep);

            // Move to previous step
            _currentStepIndex--;

            var newStep = CurrentStep;

            // Expand new step (no need to unlock - it's already unlocked)
            ExpandStep(newStep);

            // Call enter handler
            newStep?.OnEnter?.Invoke();

            // Fire step changed event
            OnStepChanged(previousIndex, _currentStepIndex);

            // Update button state
            UpdateButtonState();

            return true;
        }

        /// <summary>
        /// Navigates to a specific step by index.
        /// </summary>
        /// <returns>True if navigation was successful.</returns>
        public bool GoToStep(int index)
        {
            if (index < 0 || index >= _steps.Count)
                return false;

            // Can only navigate to unlocked steps
            var targetStep = _steps[index];
            // A direct jump can only reach steps already unlocked. Jumping to the current index
            // still runs OnExit and OnEnter on the same step and raises StepChanged with equal
            // indices.
            if (targetStep.IsLocked)
                return false;

            var currentStep = CurrentStep;

            // Call exit handler
            currentStep?.OnExit?.Invoke();

            int previousIndex = _currentStepIndex;

            // Collapse current step
            CollapseStep(currentStep);

            // Move to target step
            _currentStepIndex = index;

            // Expand target step
            ExpandStep(targetStep);

            // Call enter handler
            targetStep.OnEnter?.Invoke();

            // Fire step changed event
            OnStepChanged(previousIndex, _currentStepIndex);

            // Update button state
            UpdateButtonState();

            return true;
        }

        /// <summary>
        /// Navigates to a specific step by ID.
        /// </summary>
        public bool GoToStep(string stepId)
        {
            int index = _steps.FindIndex(s => s.Id == stepId);
            // Short-circuits, so an unknown Id never reaches the index overload.
            return index >= 0 && GoToStep(index);
        }

        #endregion

        #region Step State Management

        /// <summary>
        /// Marks a step as complete.
        /// </summary>
        public void CompleteStep(WizardStepInfo step)
        {
            if (step == null)
                return;

            // Completing clears the skipped flag, and SkipStep clears the complete flag, so after
            // either call at most one of the two is true.
            step.IsComplete = true;
            step.WasSkipped = false;

            // Show status icon with checkmark
            if (step.StatusIconElement != null)
                step.StatusIconElement.Visibility = Visibility.Visible;
            if (step.StatusTextElement != null)
                step.StatusTextElement.Text = "✓";

            // Color subtitle to show completion
            if (step.SubtitleElement != null)
            {
                step.SubtitleElement.Foreground = _successBrush;
                // Keep default subtitle text, or caller can set it via CompleteStep(WizardStepInfo, string)
            }

            // Call completion handler
            step.OnComplete?.Invoke();

            // Update button state
            UpdateButtonState();

            // Check if all steps complete
            if (AllStepsComplete)
            {
                AllCompleted?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Marks a step as complete with a custom completion message.
        /// </summary>
        public void CompleteStep(WizardStepInfo step, string completionSubtitle)
        {
            // The text is set before completion so OnComplete sees the new subtitle; for a null
            // step both calls do nothing.
            if (step?.SubtitleElement != null)
                step.SubtitleElement.Text = completionSubtitle;

            CompleteStep(step);
        }

        /// <summary>
        /// Marks a step as skipped.
        /// </summary>
        public void SkipStep(WizardStepInfo step)
        {
            // A non-skippable step is ignored without any signal to the caller.
            if (step == null || !step.IsSkippable)
                return;

            step.WasSkipped = true;
            step.IsComplete = false;

            // Show status icon with skip marker (—)
            if (step.StatusIconElement != null)
                step.StatusIconElement.Visibility = Visibility.Visible;
            if (step.StatusTextElement != null)
                step.StatusTextElement.Text = "—";

            // Update subtitle
            if (step.SubtitleElement != null)
            {
                step.SubtitleElement.Text = "Skipped";
                step.SubtitleElement.Foreground = _warningBrush;
            }

            // Call skip handler
            step.OnSkip?.Invoke();

            // Update button state
            UpdateButtonState();
        }

        /// <summary>
        /// Marks the current step as complete.
        /// </summary>
        public void CompleteCurrentStep()
        {
            // A no-op when there is no current step, because CompleteStep returns on null.
            CompleteStep(CurrentStep);
        }

        /// <summary>
        /// Marks the current step as complete with custom subtitle.
        /// </summary>
        public void CompleteCurrentStep(string completionSubtitle)
        {
            CompleteStep(CurrentStep, completionSubtitle);
        }

        /// <summary>
        /// Unlocks a step (removes grayed out appearance).
        /// </summary>
        public void UnlockStep(WizardStepInfo step)
        {
            if (step == null)
                return;

            // Only the lock flag and the visuals change; the step is not expanded and the current
            // index is untouched.
            step.IsLocked = false;

            // Restore full opacity
            if (step.CardElement != null)
                step.CardElement.Opacity = 1.0;

            // Restore colored number circle
            if (step.NumberCircleElement != null)
                step.NumberCircleElement.Background = _bgInfoBrush;

            if (step.NumberElement != null)
                step.NumberElement.Foreground = _accentBrush;
        }

        /// <summary>
        /// Locks a step (applies grayed out appearance).
        /// </summary>
        public void LockStep(WizardStepInfo step)
        {
            if (step == null)
                return;

            step.IsLocked = true;

            // Reduce opacity
            if (step.CardElement != null)
                step.CardElement.Opacity = 0.5;

            // Gray out number circle
            if (step.NumberCircleElement != null)
                step.NumberCircleElement.Background = _lockedBgBrush;

            if (step.NumberElement != null)
                step.NumberElement.Foreground = _lockedTextBrush;
        }

        #endregion

        #region Accordion Expand/Collapse

        /// <summary>
        /// Expands a step to show its content.
        /// </summary>
        public void ExpandStep(WizardStepInfo step)
        {
            if (step == null)
                return;

            step.IsExpanded = true;

            if (step.ContentElement != null)
            {
                // Cancel any running animation
                step.ContentElement.BeginAnimation(UIElement.OpacityProperty, null);
                step.ContentElement.Opacity = 1;
                step.ContentElement.Visibility = Visibility.Visible;
            }

            // Update expand icon
            if (step.ExpandIconElement != null)
                step.ExpandIconElement.Text = "▼";
        }

        /// <summary>
        /// Finds the parent ScrollViewer of an element.
        /// </summary>
        private ScrollViewer FindParentScrollViewer(DependencyObject element)
        {
            DependencyObject parent = VisualTreeHelper.GetParent(element);
            while (parent != null)
            {
                if (parent is ScrollViewer scrollViewer)
                    return scrollViewer;
                parent = VisualTreeHelper.GetParent(parent);
            }
            return null;
        }

        /// <summary>
        /// Collapses a step to show only the header.
        /// </summary>
        public void CollapseStep(WizardStepInfo step)
        {
            if (step == null)
                return;

            step.IsExpanded = false;

            // Update expand icon
            if (step.ExpandIconElement != null)
                step.ExpandIconElement.Text = "▶";

            if (step.ContentElement != null)
            {
                // Cancel any running animation and just collapse
                step.ContentElement.BeginAnimation(UIElement.OpacityProperty, null);
                step.ContentElement.Opacity = 0;
                step.ContentElement.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Toggles a step's expand/collapse state.
        /// </summary>
        public void ToggleStep(WizardStepInfo step)
        {
            // Locked steps ignore toggling. Toggling never changes the current index, so several
            // steps can be expanded at the same time.
            if (step == null || step.IsLocked)
                return;

            if (step.IsExpanded)
                CollapseStep(step);
            else
                ExpandStep(step);
        }

        /// <summary>
        /// Toggles a step's expand/collapse state by ID.
        /// </summary>
        public void ToggleStep(string stepId)
        {
            var step = GetStep(stepId);
            ToggleStep(step);
        }

        #endregion

        #region Button State

        /// <summary>
        /// Updates the button state based on current step.
        /// </summary>
        public void UpdateButtonState()
        {
            var currentStep = CurrentStep;
            if (currentStep == null)
                return;

            string buttonText = currentStep.GetButtonText?.Invoke() ?? "Continue →";
            // A skipped step always enables the button. CanProceed is invoked on every update, so
            // it should stay cheap and free of side effects.
            bool isEnabled = currentStep.WasSkipped || (currentStep.CanProceed?.Invoke() ?? currentStep.IsComplete);
            bool showBack = _currentStepIndex > 0;
            // The index is zero-based: index 2 in a five-step wizard gives "Step 3 of 5".
            string indicator = $"Step {_currentStepIndex + 1} of {_steps.Count}";

            ButtonStateChanged?.Invoke(this, new ButtonStateEventArgs
            {
                ButtonText = buttonText,
                IsEnabled = isEnabled,
                ShowBackButton = showBack,
                StepIndicatorText = indicator
            });
        }

        private void OnStepChanged(int previousIndex, int currentIndex)
        {
            // GetStepAt returns null for an index that has gone out of range, so PreviousStep can
            // be null after removals.
            StepChanged?.Invoke(this, new StepChangedEventArgs
            {
                PreviousStep = GetStepAt(previousIndex),
                CurrentStep = GetStepAt(currentIndex),
                PreviousIndex = previousIndex,
                CurrentIndex = currentIndex
            });
        }

        #endregion

        #region Initialization

        /// <summary>
        /// Initializes the wizard by unlocking and expanding the first step.
        /// </summary>
        public void Initialize()
        {
            // An empty wizard keeps its state and raises no button event.
            if (_steps.Count == 0)
                return;

            _currentStepIndex = 0;

            // First step is unlocked and expanded
            var firstStep = _steps[0];
            // Only the first step is touched here; the other steps keep whatever lock state and
            // visuals they already have.
            firstStep.IsLocked = false;
            firstStep.IsExpanded = true;

            if (firstStep.CardElement != null)
                firstStep.CardElement.Opacity = 1.0;

            if (firstStep.ContentElement != null)
            {
                firstStep.ContentElement.Opacity = 1;
                firstStep.ContentElement.Visibility = Visibility.Visible;
            }

            if (firstStep.ExpandIconElement != null)
                firstStep.ExpandIconElement.Text = "▼";

            if (firstStep.NumberCircleElement != null)
                firstStep.NumberCircleElement.Background = _bgInfoBrush;

            if (firstStep.NumberElement != null)
                firstStep.NumberElement.Foreground = _accentBrush;

            // Call enter handler
            firstStep.OnEnter?.Invoke();

            // Update button state
            UpdateButtonState();
        }

        /// <summary>
        /// Resets the wizard to initial state.
        /// </summary>
        public void Reset()
        {
            foreach (var step in _steps)
            {
                // This restores flags and Subtitle only; the subtitle element's text and colour
                // and the status icon keep their completed or skipped look.
                step.Reset();
                LockStep(step);
                CollapseStep(step);
            }

            // This also covers an empty list, where Initialize returns before setting the index.
            _currentStepIndex = 0;
            // Re-unlocks and expands the first step that the loop just locked. OnExit is never
            // called for the step that was current before the reset.
            Initialize();
        }

        #endregion

        #region Event Args Classes

        public class StepChangedEventArgs : EventArgs
        {
            public WizardStepInfo PreviousStep { get; set; }
            public WizardStepInfo CurrentStep { get; set; }
            public int PreviousIndex { get; set; }
            public int CurrentIndex { get; set; }
        }

        public class ButtonStateEventArgs : EventArgs
        {
            public string ButtonText { get; set; }
            public bool IsEnabled { get; set; }
            public bool ShowBackButton { get; set; }
            public string StepIndicatorText { get; set; }
        }

        #endregion
    }
}
