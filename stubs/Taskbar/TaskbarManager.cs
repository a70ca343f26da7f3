// Stand-in for the Windows taskbar's progress display (WindowsAPICodePack Taskbar), which NuGet
// does not serve: there is no taskbar here, so IsPlatformSupported is false and nothing is shown.
// Only the members the code calls.
namespace Microsoft.WindowsAPICodePack.Taskbar
{
    public enum TaskbarProgressBarState
    {
        NoProgress = 0,
        Normal = 2,
    }

    public class TaskbarManager
    {
        public static bool IsPlatformSupported { get { return false; } }

        public static TaskbarManager Instance { get { return new TaskbarManager(); } }

        public void SetProgressState(TaskbarProgressBarState state)
        {
        }

        public void SetProgressValue(int currentValue, int maximumValue)
        {
        }
    }
}
