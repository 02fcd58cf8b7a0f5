/*
 * Shows an optional "touch the sensor" popup and runs one fingerprint capture on a worker task,
 * waiting up to the activity's timeout. The popup is created only when a WPF Application exists,
 * so the same path runs headless. The capture succeeds on an Ok or WINBIO_E_BAD_CAPTURE status. On
 * timeout it sets the activity's IsTimeout flag and returns false. The popup is always stopped and
 * closed in the finally block.
 */
using System;
using Torlanex.TestCore.View;
using Torlanex.Warpper;
using WinBioNET.Enums;

namespace Torlanex.TestCore.Activitys
{
    public static class ActivityExtension
    {
        /// <summary>
        /// CaptureSample with Popup
        /// </summary>
        public static bool ShowWaitTouchWindow(this Activity activity, ControlType controlType)
        {
            // The try count is 1-based and shown only on retries: CurrentRetryCount 1 gives ", Try
            // Count: 2", and the first attempt shows no count.
            String add = String.Format(", Try Count: {0}", activity.CurrentRetryCount + 1);

            PopupMessageView popueView = null;
            if (System.Windows.Application.Current != null)
            {
                popueView = new PopupMessageView();
            }
            if (popueView != null)
            {
                popueView.PopueMessage = String.Format("Please Touch Sensor{0}...", activity.CurrentRetryCount > 0 ? add : "");
            }
            popueView?.Show();
            // Pumps pending UI messages so the popup is drawn before this thread blocks in the
            // wait below.
            System.Windows.Application.Current?.DoEvents();

            try
            {
                // TimeoutFunc returns seconds, so it is multiplied by 1000 for the wait, e.g. 10
                // becomes 10000 ms.
                int captureTimeout = Activity.TimeoutFunc(controlType);
                if (popueView != null) popueView.TimeoutValue = captureTimeout;
                popueView?.StartTimer();
                System.Threading.Tasks.Task<CaptureSampleResult> TaskCaptureSamole = System.Threading.Tasks.Task.Factory.StartNew<CaptureSampleResult>(() =>
                {
                    // A failed begin returns null without calling CaptureSampleEnd, which the
                    // caller treats as a failure.
                    WinBioErrorCode errorCode = Singleton<Fingerprint>.Instance.CaptureSampleBegine();
                    if (errorCode != WinBioErrorCode.Ok)
                    {
                        return null;
                    }
                    try
                    {
                        return Singleton<Fingerprint>.Instance.CaptureSample();
                    }
                    finally
                    {
                        // The End call sits in finally so the capture is closed even when
                        // CaptureSample throws.
                        Singleton<Fingerprint>.Instance.CaptureSampleEnd();
                    }
                });
                Extension.IntervalWait(TaskCaptureSamole, (captureTimeout) * 1000);
                // IsCompleted is also true for a faulted task. In that case reading Result throws
                // an AggregateException, which the catch logs as a failure.
                if (TaskCaptureSamole.IsCompleted)
                {
                    activity.IsTimeout = false;
                    CaptureSampleResult sample = TaskCaptureSamole.Result;
                    if (sample == null || (sample.OperationStatus != WinBioErrorCode.Ok && sample.OperationStatus != WinBioErrorCode.WINBIO_E_BAD_CAPTURE))
                    {
                        return false;
                    }
                }
                else
                {
                    // The capture task keeps running after the wait gives up; only the flag and
                    // the false result mark the timeout.
                    activity.IsTimeout = true;
                    return false;
                }
            }
            catch (Exception error)
            {
                Singleton<LogEntry>.Instance.WriteDebugLog(String.Format("Wait CaptureSample Failed, {0}", error.Message));
                return false;
            }
            finally
            {
                popueView?.StopTimer();
                popueView?.Close();
            }
            return true;
        }
    }
}
