/*
 * Merges window activity and summary-tab selection into two flags sent to the summary on each
 * change: UI work needs both, speed work needs only an active window.
 */
namespace OpenNetMeter.ViewModels;

internal sealed class SummaryActivityGate
{
    private readonly SummaryViewModel summary;
    private bool windowActive;
    private bool summaryTabSelected = true;

    public SummaryActivityGate(SummaryViewModel summary)
    {
        this.summary = summary;
        // Sends the starting state at once; both flags are false because the window starts
        // inactive.
        Apply();
    }

    public void SetWindowActive(bool active)
    {
        windowActive = active;
        Apply();
    }

    public void SetSummaryTabSelected(bool selected)
    {
        summaryTabSelected = selected;
        Apply();
    }

    private void Apply()
    {
        summary.SetUiActive(windowActive && summaryTabSelected);
        summary.SetSpeedActive(windowActive);
    }
}
