/*
 * Converts one source media item into a device-specific output file through a transcoder adapter
 * and writes the outcome back onto that item. Start cancels any running job and hands off to
 * RealStart, which discards the previous adapter and timer, configures a fresh adapter (source,
 * temporary target folder, output name, profile, optional normalization and hardware
 * acceleration), works out TargetUri and runs the job. The instance registers itself as the
 * adapter's event queue, so PushEvent receives the start, completion and abort notifications.
 * Start launches a 100 ms timer that feeds GetProgress into TotalProgress, while completion or
 * abort goes through SetTranscodingFinished, which sets SourceFile.Result and signals the
 * AutoResetEvent that WaitTranscodingFinished blocks on. A measured normalize factor reaches the
 * adapter only if GetNormalizeFactor ran on this same instance before a Start(false).
 */
namespace Elnolin.DeviceOperations
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.IO;
    using System.Threading;
    using System.Windows;

    using Nero.Library.Extensions;
    using Nero.Framework.MediaLibrary.Helper;
    using Nero.DeviceManagerLibrary;
    using Nero.Framework.SmmContracts.MediaLibrary;

    using NMCoFoundationLib;
    using NMTTranscoderLib;

    using Elnolin.Sdk.Helper;

    /// <summary>
    /// Transcoder.
    /// </summary>
    public class Transcoder : DependencyObject, IDisposable, INMCFEventQueue
    {
        /// <summary>
        /// The update timer field 
        /// </summary>
        private Timer updateTimer;

        /// <summary>
        /// The transcode adapter field 
        /// </summary>
        private TranscoderAdapter transcodeAdapter;

        /// <summary>
        /// The transcoder info field 
        /// </summary>
        private TranscoderInfo transcoderInfo;

        /// <summary>
        /// The transcoder finished field 
        /// </summary>
        private AutoResetEvent transcoderFinished;

        /// <summary>
        /// Whether hardware acceleration is enabled or not.
        /// </summary>
        private bool isHardwareAccelerationEnabled;

        /// <summary>
        /// Whether normalize audio is enabled or not.
        /// </summary>
        private bool isNormalizeAudioFiles;

        /// <summary>
        /// The normalize factor field
        /// </summary>
        private double normalizeFactor = Double.MinValue;

        /// <summary>
        /// The total progress field 
        /// </summary>
        private double totalProgress;

        /// <summary>
        /// Initializes a new instance of the Transcoder class.
        /// </summary>
        /// <param name="sourceFile">
        /// The source file.
        /// </param>
        /// <param name="targetDevice">
        /// The target device.
        /// </param>
        /// <param name="targetVolume">
        /// The target volume.
        /// </param>
        /// <param name="targetUri">
        /// The target uri, if not null, the target uri means the target full path including volume.
        /// </param>
        /// <param name="info">
        /// The info.
        /// </param>
        /// <param name="isHardwareAccelerationEnabled">
        /// Whether hardware acceleration is enabled.
        /// </param>
        /// <param name="isNormalizeAudioFiles">
        /// Whether audio files are normalized.
        /// </param>
        public Transcoder(
            IOperatingMediaItem sourceFile,
            DeviceItem targetDevice,
            Uri targetVolume,
            Uri targetUri,
            TranscoderInfo info,
            bool isHardwareAccelerationEnabled,
            bool isNormalizeAudioFiles)
        {
            // The constructor only stores its arguments; no adapter, temporary folder or wait
            // handle exists until Start or EstimatedOutputSize is called, and RealStart later
            // replaces TargetUri.
            this.SourceFile = sourceFile;
            this.TargetDevice = targetDevice;
            this.TargetVolume = targetVolume;
            this.TargetUri = targetUri;
            this.transcoderInfo = info;

            this.isHardwareAccelerationEnabled = isHardwareAccelerationEnabled;
            this.isNormalizeAudioFiles = isNormalizeAudioFiles;
        }

        /// <summary>
        /// The progress changed event
        /// </summary>
        public event EventHandler<EventArgs> ProgressChanged;

        /// <summary>
        /// Gets the total progress.
        /// </summary>
        public double TotalProgress
        {
            get
            {
                return this.totalProgress;
            }

            private set
            {
                // ProgressChanged is raised only when the value actually changes, so timer ticks
                // that report the same progress stay silent; because the setter is driven from a
                // System.Threading.Timer callback, handlers run on a thread-pool thread.
                if (this.totalProgress != value)
                {
                    this.totalProgress = value;

                    if (this.ProgressChanged != null)
                    {
                        this.ProgressChanged(this, EventArgs.Empty);
                    }
                }
            }
        }

        /// <summary>
        /// Gets the source path.
        /// </summary>
        public string SourcePath { get; private set; }

        /// <summary>
        /// Gets the source file.
        /// </summary>
        public IOperatingMediaItem SourceFile { get; private set; }

        /// <summary>
        /// Gets the target device.
        /// </summary>
        public DeviceItem TargetDevice { get; private set; }

        /// <summary>
        /// Gets the target volume.
        /// </summary>
        public Uri TargetVolume { get; private set; }

        /// <summary>
        /// Gets the target uri.
        /// </summary>
        public Uri TargetUri { get; private set; }

        /// <summary>
        /// Gets the transcoder info.
        /// </summary>
        public TranscoderInfo TranscoderInfo
        {
            get { return this.transcoderInfo; }
        }

        /// <summary>
        /// Gets a value indicating whether canceled.
        /// </summary>
        public bool IsCanceled { get; set; }

        /// <summary>
        /// Updates the progress.
        /// </summary>
        /// <param name="state">The state.</param>
        private void UpdateTimerProc(object state)
        {
            // Timer callback, first fired at once and then every 0.1 s after the started event
            // arrives; GetProgress may also issue a cancel here when IsCanceled has been set.
            this.TotalProgress = this.GetProgress();
        }

        /// <summary>
        /// Release resources and support finalizer.
        /// </summary>
        ~Transcoder()
        {
            // Finalizer path: passes false so that no managed members are touched from the
            // finalizer thread.
            this.Dispose(false);
        }

        /// <summary>
        /// Release resources.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            // Once disposal has run explicitly, the finalizer is skipped, so
            // ObjectNotDisposedError is reached only for instances that were never disposed.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Release resources.
        /// </summary>
        /// <param name="isDisposing">Disposer</param>
        protected virtual void Dispose(bool isDisposing)
        {
            // Reaching this branch means Dispose was never called; the error is reported and the
            // timer, event and adapter are left alone.
            if (!isDisposing)
            {
                this.ObjectNotDisposedError();
                return;
            }

            if (this.updateTimer != null)
            {
                this.updateTimer.Dispose();
                this.updateTimer = null;
            }

            if (this.transcoderFinished != null)
            {
                this.transcoderFinished.Close();
                this.transcoderFinished = null;
            }

            // The adapter is finished and unsubscribed but the field keeps its reference, so
            // GetProgress and DeleteTempFolder still see an adapter after disposal.
            if (this.transcodeAdapter != null)
            {
                this.transcodeAdapter.Finish();
                this.transcodeAdapter.Unsubscribe();
            }
        }

        /// <summary>
        /// Start transcode.
        /// </summary>
        /// <param name="isAnalyzeAudio">True/False</param>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public void Start(bool isAnalyzeAudio)
        {
            // Cancel stops a job still running from an earlier Start on this instance before
            // RealStart replaces the adapter.
            try
            {
                // Reset previous transcode adapter.

                this.Cancel();

                this.RealStart(isAnalyzeAudio);
            }
            catch (MediaTransferException mediaTransferException)
            {
                // A MediaTransferException is only traced: SourceFile.Result is left as it was and
                // the finished event is not set by this handler.
                Trace.TraceInformation(mediaTransferException.Message);
            }
            catch (Exception exception)
            {
                // Any other exception marks the item TranscodingFailed, because the Failed code
                // falls into the last branch of SetTranscodingFinished, and releases a waiter if
                // an event exists.
                MHStackTrace.Instance.Trace(exception);
                this.SetTranscodingFinished(false, NMT_ErrorCode.NMT_Error_Failed, NMT_PROGRESS_JOBSTATE.NMT_JOB_FAILED);
            }
        }

        /// <summary>
        /// Remove invalid characters.
        /// </summary>
        /// <param name="originalString">Original file name.</param>
        /// <returns>No invalid characters file name.</returns>
        private static string RemoveInvalidCharacters(string originalString)
        {
            // Each character from Path.GetInvalidFileNameChars is removed at every occurrence by
            // searching again after each removal; for example "Hey: Jude?" becomes "Hey Jude" on
            // Windows. An empty string comes back unchanged.
            var resultString = originalString;

            foreach (var invalidCharacter in Path.GetInvalidFileNameChars())
            {
                var index = resultString.IndexOf(invalidCharacter);
                while (index >= 0)
                {
                    resultString = resultString.Remove(index, 1);
                    index = resultString.IndexOf(invalidCharacter);
                }
            }

            return resultString;
        }

        /// <summary>
        /// Performs the real start.
        /// </summary>
        /// <param name="isAnalyzeAudio">
        /// The is analyze audio.
        /// </param>
        private void RealStart(bool isAnalyzeAudio)
        {
            // Finishing and unsubscribing the old adapter first keeps it from pushing further
            // events into this instance once the new one is created.
            if (this.transcodeAdapter != null)
            {
                this.transcodeAdapter.Finish();
                this.transcodeAdapter.Unsubscribe();
                this.transcodeAdapter = null;
            }

            // The progress timer from a previous run is stopped here; a new one is created only
            // when the new job reports that it has started.
            if (this.updateTimer != null)
            {
                this.updateTimer.Dispose();
                this.updateTimer = null;
            }

            this.transcodeAdapter = new TranscoderAdapter();

            // GetNeroDigitalProfileName requires uri of the destination device.
            if (this.transcodeAdapter != null && this.TargetDevice != null && this.TargetDevice.DeviceUri != null &&
                this.transcodeAdapter.IsNeroDigitalProfileExisting(this.TargetDevice.DeviceUri.AbsoluteUri))
            {
                // All configuration happens only when the target device has a matching profile;
                // otherwise no job runs, TargetUri keeps its constructor value and
                // SourceFile.Result is not touched.
                this.transcodeAdapter.MediaKind = this.SourceFile.MediaKind;
                this.transcodeAdapter.Create(this.transcoderInfo.Rotation, isAnalyzeAudio);
                // Passing this as the event queue is what routes the adapter's notifications into
                // PushEvent.
                this.transcodeAdapter.Subscribe(this, null);
                this.transcodeAdapter.SourceConfiguration(
                    this.SourceFile.Uri.LocalPath, this.transcoderInfo.TranscoderProfile);

                // On failure, GetTempTargetPath has already marked the item failed and returns an
                // empty string, which is still handed on as the target configuration.
                var tempTargetPath = this.GetTempTargetPath();
                this.transcodeAdapter.TargetConfiguration(tempTargetPath);

                if (!isAnalyzeAudio)
                {
                    // double.MinValue is the initial value and means no factor has been measured
                    // yet, so it is never sent to the adapter.
                    if (this.isNormalizeAudioFiles && this.normalizeFactor.CompareTo(double.MinValue) != 0)
                    {
                        this.transcodeAdapter.SetNormalizeFactor(this.normalizeFactor);
                    }

                    //"Set filename from input file. Feature Request 27222"
                    var fileName = string.Empty;
                    // Video items, or items for which the adapter reports no title, take the
                    // source FileName plus the destination extension; otherwise the sanitized
                    // title is used, e.g. title "Hey: Jude" with ".mp3" gives "Hey Jude.mp3".
                    if (this.SourceFile.MediaKind == MediaKind.Video ||
                        string.IsNullOrEmpty(this.transcodeAdapter.OutputTitle))
                    {
                        fileName = this.SourceFile.FileName + this.transcoderInfo.DestinationFileExtension;
                    }
                    else
                    {
                        fileName = RemoveInvalidCharacters(this.transcodeAdapter.OutputTitle) +
                                   this.transcoderInfo.DestinationFileExtension;
                    }

                    this.transcodeAdapter.SetOutputFileName(fileName);

                    // set profile path
                    this.transcodeAdapter.SetProfilePath();
                    // The profile is applied after the profile path is set and after the output
                    // name is chosen.
                    this.transcodeAdapter.ProfileConfiguration(this.transcoderInfo.TranscoderProfile);

                    // Hardware acceleration is requested only for video sources, even when the
                    // flag is on.
                    if (this.isHardwareAccelerationEnabled && this.SourceFile.MediaKind == MediaKind.Video)
                    {
                        this.transcodeAdapter.SetHardwareAcceleration(this.transcoderInfo.TranscoderProfile);
                    }

                    // When the adapter's OutputFileName carries no folder, it is placed inside the
                    // temporary folder, e.g. temp "C:\Temp\1234567" and "song.mp3" give
                    // "C:\Temp\1234567\song.mp3"; otherwise the adapter's full path is kept.
                    if (string.IsNullOrEmpty(Path.GetDirectoryName(this.transcodeAdapter.OutputFileName)))
                    {
                        this.SourcePath = Path.Combine(tempTargetPath, this.transcodeAdapter.OutputFileName);
                    }
                    else
                    {
                        this.SourcePath = this.transcodeAdapter.OutputFileName;
                    }

                    Trace.TraceInformation("Set target path {0}.", this.SourcePath);
                }

                // Build the target uri only for direct transcoding performed
                if (this.TargetDevice.DeviceType == Nero.DeviceManagerLibrary.DeviceType.DlnaCEcp)
                {
                    this.TargetUri = new Uri(
                        this.TargetUri,
                        new Uri(
                            Path.GetFileName(this.transcodeAdapter.OutputFileName),
                            UriKind.Relative));
                }
                else
                {
                    // For every other device type, the constructor's TargetUri is discarded and
                    // the device builds the path from source name, destination extension, target
                    // volume and media kind.
                    this.TargetUri = new Uri(this.TargetDevice.GetTargetPath(
                        this.SourceFile.FileName,
                        this.transcoderInfo.DestinationFileExtension,
                        this.TargetVolume,
                        this.SourceFile.MediaKind));
                }

                if (this.TargetUri != null)
                {
                    // A fresh unsignaled event is created before Run, so a completion that arrives
                    // during or right after Run signals the event that WaitTranscodingFinished
                    // will wait on.
                    if (this.transcoderFinished != null)
                    {
                        this.transcoderFinished.Close();
                        this.transcoderFinished = null;
                    }

                    this.transcoderFinished = new AutoResetEvent(false);

                    if (!this.transcodeAdapter.Run())
                    {
                        // If Run reports false, no completion event will follow, so the item is
                        // marked failed and the event is set immediately.
                        this.SetTranscodingFinished(false, NMT_ErrorCode.NMT_Error_Failed, NMT_PROGRESS_JOBSTATE.NMT_JOB_FAILED);
                    }
                }
            }
        }

        /// <summary>
        /// Cancel transcode if needed.
        /// </summary>
        public void Cancel()
        {
            // Acts only on a running adapter; clearing IsCanceled means later GetProgress ticks
            // stop calling Cancel again.
            if (this.transcodeAdapter != null && this.transcodeAdapter.IsRunning)
            {
                Trace.TraceInformation(" Cancel Transcode");
                this.IsCanceled = false;
                this.transcodeAdapter.Cancel();
            }
        }

        /// <summary>
        ///  Waits transcoding finished.
        /// </summary>
        public void WaitTranscodingFinished()
        {
            if (this.transcoderFinished != null)
            {
                // Waits with no timeout until SetTranscodingFinished signals; as an
                // AutoResetEvent, each Set releases one waiter and resets, and the call returns at
                // once when no job was ever set up.
                this.transcoderFinished.WaitOne();
            }
        }

        /// <summary>
        /// Sets transcoding finished.
        /// </summary>
        /// <param name="succeeded">Is successful or not.</param> 
        /// <param name="errorCode">Transcode error code</param>
        /// <param name="jobState">Job state</param>
        private void SetTranscodingFinished(bool succeeded, NMT_ErrorCode errorCode, NMT_PROGRESS_JOBSTATE jobState)
        {
            // Success needs both the flag and a Success code, so a call with succeeded true but
            // code Failed still lands in TranscodingFailed; an Aborted code or a cancelled job
            // state maps to Canceled.
            if (succeeded && errorCode == NMT_ErrorCode.NMT_Error_Success)
            {
                this.SourceFile.Result = ItemResult.Succeeded;
            }
            else if (errorCode == NMT_ErrorCode.NMT_Error_Aborted ||
                        jobState == NMT_PROGRESS_JOBSTATE.NMT_JOB_CANCELLED)
            {
                this.SourceFile.Result = ItemResult.Canceled;
            }
            else
            {
                this.SourceFile.Result = ItemResult.TranscodingFailed;
                // Only the failure branch records detailed transcoding information on the item.
                this.SourceFile.TranscodingResult = DeviceOperationHelper.GetTranscoderDetails(errorCode);
            }

            if (this.transcoderFinished != null)
            {
                // Signaling after Result is written means a thread released from
                // WaitTranscodingFinished sees the final Result.
                this.transcoderFinished.Set();
            }
        }

        /// <summary>
        /// Get the normalize factor of an audio.
        /// </summary>
        public void GetNormalizeFactor()
        {
            if (this.transcodeAdapter != null)
            {
                // Copies the factor measured by the adapter's last run; with no adapter, the
                // previous value or the MinValue marker stays in place.
                this.normalizeFactor = this.transcodeAdapter.NormalizeFactor;
            }
        }

        /// <summary>
        /// Gets the estimated output size.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public long EstimatedOutputSize
        {
            get
            {
                var estimatedOutputSize = 0L;
                try
                {
                    // The estimate reuses an existing adapter or creates one, and configures only
                    // source and profile, with no target, event subscription or run.
                    if (this.transcodeAdapter == null)
                    {
                        this.transcodeAdapter = new TranscoderAdapter();
                    }

                    if (this.transcodeAdapter != null && this.TargetDevice != null && this.TargetDevice.DeviceUri != null &&
                        this.transcodeAdapter.IsNeroDigitalProfileExisting(this.TargetDevice.DeviceUri.AbsoluteUri))
                    {
                        this.transcodeAdapter.Create(this.transcoderInfo.Rotation, false);
                        this.transcodeAdapter.SourceConfiguration(this.SourceFile.Uri.LocalPath, this.transcoderInfo.TranscoderProfile);

                        // set profile path
                        this.transcodeAdapter.SetProfilePath();
                        this.transcodeAdapter.ProfileConfiguration(this.transcoderInfo.TranscoderProfile);

                        // calculate size
                        estimatedOutputSize = this.transcodeAdapter.EstimatedOutputSize;

                        // Returns 0 when the device has no matching profile or when any step
                        // throws; a throw also marks the item failed.
                        Trace.TraceInformation("GetEstimatedOutputSize: {0}", estimatedOutputSize);
                    }
                }
                catch (Exception exception)
                {
                    MHStackTrace.Instance.Trace(exception);
                    this.SetTranscodingFinished(false, NMT_ErrorCode.NMT_Error_Failed, NMT_PROGRESS_JOBSTATE.NMT_JOB_FAILED);
                }

                return estimatedOutputSize;
            }
        }

        /// <summary>
        /// Get the target path for temporary files.
        /// </summary>
        /// <returns>Temporary files path</returns>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private string GetTempTargetPath()
        {
            var tempTargetPath = string.Empty;
            try
            {
                tempTargetPath = Path.GetTempPath();
                // The folder name glues tick count and thread id onto the temp path with no
                // separator, e.g. "C:\Temp\" + "123456" + "7" gives "C:\Temp\1234567".
                tempTargetPath += Environment.TickCount.ToString(CultureInfo.InvariantCulture);
                tempTargetPath +=
                    Thread.CurrentThread.ManagedThreadId.ToString(CultureInfo.InvariantCulture);
                // CreateDirectory does nothing if the folder already exists; an exception marks
                // the item failed and an empty string is returned.
                Directory.CreateDirectory(tempTargetPath);
            }
            catch (Exception exception)
            {
                MHStackTrace.Instance.Trace(exception);
                this.SetTranscodingFinished(false, NMT_ErrorCode.NMT_Error_Failed, NMT_PROGRESS_JOBSTATE.NMT_JOB_FAILED);
            }

            return tempTargetPath;
        }

        /// <summary>
        /// Delete temp folder.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public void DeleteTempFolder()
        {
            try
            {
                Trace.TraceInformation("DeleteTempFolder ");
                // The folder removed recursively is the one the adapter reports as TargetTempPath;
                // failures such as files still in use are only traced.
                if (this.transcodeAdapter != null && Directory.Exists(this.transcodeAdapter.TargetTempPath))
                {
                    Directory.Delete(this.transcodeAdapter.TargetTempPath, true);
                }
            }
            catch (Exception exception)
            {
                // just ignore - maybe somebody is still holding the folder.
                MHStackTrace.Instance.Trace(exception);
            }
        }

        /// <summary>
        /// Get the progress value.
        /// </summary>
        /// <returns>Progress value</returns>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public double GetProgress()
        {
            var progressValue = 0d;
            if (this.transcodeAdapter != null)
            {
                // A pending cancel request is forwarded to the adapter on the next poll, and 0 is
                // reported for that tick.
                if (this.IsCanceled)
                {
                    this.Cancel();
                    return progressValue;
                }

                try
                {
                    // If reading progress throws, the item is marked failed and 0 is returned,
                    // which also drives TotalProgress back to 0.
                    progressValue = this.transcodeAdapter.GetProgress();
                }
                catch (Exception exception)
                {
                    MHStackTrace.Instance.Trace(exception);
                    this.SetTranscodingFinished(false, NMT_ErrorCode.NMT_Error_Failed, NMT_PROGRESS_JOBSTATE.NMT_JOB_FAILED);
                }
            }

            return progressValue;
        }

        /// <summary>
        /// Gets the Child Job Progress
        /// </summary>
        /// <param name="childIndex">Index of the child job</param>
        /// <returns>Child progress value</returns>
        public double GetProgress(int childIndex)
        {
            double childProgressValue = 0d;
            if (this.transcodeAdapter != null)
            {
                // Unlike the parameterless overload, exceptions from the adapter are not caught
                // here; with no adapter the result is 0.
                childProgressValue = this.transcodeAdapter.GetProgress(childIndex);
            }

            return childProgressValue;
        }

        /// <summary>
        /// Gets a value indicating whether get the non block mode.
        /// </summary>
        /// <returns>True/False</returns>
        public bool GetNonBlockingMode()
        {
            // Only PushEvent of the queue interface is implemented; this and the other query and
            // wait members throw NotSupportedException.
            throw new NotSupportedException();
        }

        /// <summary>
        /// Gets a value indicating whether has the events or not.
        /// </summary>
        /// <returns>True/False</returns>
        public bool HasEvents()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Peek Event
        /// </summary>
        /// <returns>
        /// The event
        /// </returns>
        public INMCFEvent PeekEvent()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Adds an Events
        /// </summary>
        /// <param name="pEvent">A valid event interface.</param>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public void PushEvent(INMCFEvent pEvent)
        {
            // Events that do not carry a name are ignored, and named events that match no case are
            // only traced.
            INMCFNamedEvent namedEvent = pEvent as INMCFNamedEvent;
            if (namedEvent != null)
            {
                string name = namedEvent.GetName();
                switch (name)
                {
                    case "NMT.Event.Started..{B1EDB45A-2F80-4e2b-8365-3EBA98873A85}":
                        {
                            // A started event creates the progress timer, which fires at once and
                            // then every 0.1 s; the timer is only stopped by RealStart or Dispose.
                            this.updateTimer = new Timer(this.UpdateTimerProc, null, TimeSpan.FromMilliseconds(0), TimeSpan.FromSeconds(0.1));
                            break;
                        }

                    // Completion and abort share one handler; both read the final job state and
                    // error code from the adapter.
                    case "NMT.Event.Completed..{BDE258F5-69B5-4157-B3A5-91047DC7C6F1}":
                    case "NMT.Event.Aborted..{506A6D60-F6FC-4810-AC8B-5136AD5B4B2D}":
                        {
                            try
                            {
                                var result = this.transcodeAdapter.ReturnJobStateAndErrorCode();
                                Trace.TraceInformation(
                                    "Transcoder ErrorCode:{0}, JobState:{1}, ChildErrorCode:{2}, ChildJobState:{3} ",
                                    result.ErrorCode,
                                    result.JobState,
                                    result.ChildErrorCode,
                                    result.ChildJobState);

                                // An abort event or a failed job state triggers the license check,
                                // deletes the temporary folder and records failure; otherwise the
                                // temporary folder is kept, since SourcePath may point into it.
                                if (name == "NMT.Event.Aborted..{506A6D60-F6FC-4810-AC8B-5136AD5B4B2D}" ||
                                    result.JobState == NMT_PROGRESS_JOBSTATE.NMT_JOB_FAILED)
                                {
                                    this.CheckForFailedLicenseLimitation();

                                    this.DeleteTempFolder();
                                    this.SetTranscodingFinished(false, result.ErrorCode, result.JobState);
                                }
                                else
                                {
                                    // Even on the success path, SetTranscodingFinished still
                                    // requires the Success error code before it sets Succeeded.
                                    this.SetTranscodingFinished(true, result.ErrorCode, result.JobState);
                                }
                            }
                            catch (Exception exception)
                            {
                                // An exception while handling completion is only traced, so Result
                                // is not updated and the finished event is not set by this
                                // handler.
                                MHStackTrace.Instance.Trace(exception);
                            }

                            break;
                        }
                }

                Trace.TraceInformation("*****PushEvent, event name {0}", name);
            }
        }

        /// <summary>
        /// Check for failed transcode because of license limitation.
        /// </summary>
        private void CheckForFailedLicenseLimitation()
        {
            // The check receives the profile type and a one-item list holding the source Uri, with
            // the flag set to true.
            TranscodeLimitationCheckHelper.CheckTranscodeLicenseLimitation(
                this.TranscoderInfo.ProfileType,
                new List<Uri> { this.SourceFile.Uri }, true);
        }

        /// <summary>
        /// Set whether to set the non block mode or not.
        /// </summary>
        /// <param name="vbNonBLockingMode">True/False</param>
        public void SetNonBlockingMode(bool vbNonBLockingMode)
        {
            // Not supported; the queue is used only through PushEvent.
            throw new NotSupportedException();
        }

        /// <summary>
        /// Wait for the event.
        /// </summary>
        /// <param name="nTimeOutMillis">Wait time</param>
        /// <returns>The event</returns>
        public INMCFEvent WaitEvent(int nTimeOutMillis)
        {
            // Not supported; the adapter's events arrive only through PushEvent.
            throw new NotSupportedException();
        }
    }
}
