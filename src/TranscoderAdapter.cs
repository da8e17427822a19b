/*
 * Drives one out-of-process COM transcoder through its life: Create picks a transcoder kind from
 * the audio-analysis flag and the rotation, and the caller then configures it. Configuration
 * covers the source, the target folder, the profile path, the profile, hardware acceleration,
 * output name, title and normalization, after which Run starts it and the caller polls progress,
 * state, error codes and results. Create must come first, because the rotation it stores also
 * decides whether SourceConfiguration builds a file-list source or a timeline source. Only the
 * transcoder, the event subscription, the rotation and the temp path persist between calls. Every
 * other COM interface is fetched and released within one member, and most members trace exceptions
 * through MHStackTrace and return a default value instead of throwing.
 */
namespace Elnolin.DeviceOperations
{
    #region Using
    using System;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;
    using System.Runtime.InteropServices;
    using System.Diagnostics.CodeAnalysis;
    using Nero.Framework.SmmContracts.MediaLibrary;
    using NEE;
    using NMTTranscoderLib;
    using NMCoFoundationLib;
    
    using Nero.Framework.MediaLibrary.Helper;
    using Nero.MediaLibrary.Interop;

    #endregion

    /// <summary>
    /// Members take no locks, so calls that replace or read the transcoder and eventSubscription
    /// fields must not overlap on one instance.
    /// </summary>
    public class TranscoderAdapter
    {
        /// <summary>
        /// Assigned only by TargetConfiguration, and only after SetPath has returned, so it stays
        /// null until a folder path has been applied successfully; TargetTempPath exposes it.
        /// </summary>
        private string tempPath;

        /// <summary>
        /// Holds the application base directory plus "SMC\", ending in a backslash so a file name
        /// can be appended directly in IsNeroDigitalProfileExisting; SetProfilePath hands the same
        /// folder to the extra-profile option.
        /// </summary>
        private string path2profiles;

        /// <summary>
        /// At most one live subscription; Subscribe replaces it, and Unsubscribe (also called at
        /// the start of Create and Subscribe) ends it, releases it and sets it back to null.
        /// </summary>
        private NMCoFoundationLib.INMCFEventSubscription eventSubscription;
        /// <summary>
        /// Null before Create, after a failed Create, and after FinalEnd or Finish; every member
        /// checks it and does nothing or returns a default value when it is null.
        /// </summary>
        private NMTTranscoderLib.INMTranscoder transcoder;

        /// <summary>
        /// Set by Create and compared exactly with zero: 0 selects the file transcoder and a
        /// file-list source, while any other value, even 0.5, selects the timeline transcoder and a
        /// timeline source.
        /// </summary>
        private double rotation;

        private readonly string strProfilePSP = "NeroDigitalProfilesPSP.xml";

        private readonly string strProfileNormal = "NeroDigitalProfiles.xml";

        /// <summary>
        /// Accelerator names like this one are compared, ignoring case, with the property names
        /// reported by the system enumerator helper in SetHardwareAcceleration.
        /// </summary>
        private readonly string HardAcceleratorCUDA = "NVIDIA CUDA";

        private readonly string HardAcceleratorATIStream = "ATI Stream";
        private readonly string HardAcceleratorIntel = "INTEL MSDK";
        /// <summary>
        /// One of three property values that SetHardwareAcceleration treats as "enabled"; any other
        /// value, such as "0", leaves that accelerator out of the choice.
        /// </summary>
        private readonly string HardAcceleratorEnabled = "1";
        /// <summary>
        /// Also counts as enabled; the match is exact apart from case, so extra or missing spaces
        /// around the comma do not match.
        /// </summary>
        private const string HardAcceleratorEnabledNew = "1, UltraHD=1";
        /// <summary>
        /// The concatenation yields "1, Interlaced=0" with one space after the comma;
        /// "1,Interlaced=0" without the space would not count as enabled.
        /// </summary>
        private const string HardAcceleratorEnabled_FULLHD_NOINTERLACED = "1," + " Interlaced=0";
        /// <summary>
        /// Initializes a new instance of the <see cref="TranscoderAdapter"/> class.
        /// </summary>
        public TranscoderAdapter()
        {
            // Only the constructor sets this field, so it is never empty and always ends with the
            // "SMC\" folder.
            this.path2profiles = AppDomain.CurrentDomain.BaseDirectory + "SMC\\";
        }

        /// <summary>
        /// Cancels the transcoder and releases it.
        /// </summary>
        [SuppressMessage(
    "Microsoft.Design",
    "CA1031:DoNotCatchGeneralExceptionTypes")]
        public void FinalEnd()
        {
            // Unlike Finish, this cancels a possibly running job before the reference is dropped;
            // the event subscription is left untouched.
            if (this.transcoder != null)
            {
                try
                {
                    // A failure to cancel is only traced; the finally block still releases the
                    // object.
                    this.transcoder.CancelTranscoder();
                }
                catch (Exception ex)
                {
                    MHStackTrace.Instance.Trace(ex);
                }
                finally
                {
                    // Runs whether or not cancelling threw, so the field is always null afterwards
                    // and later calls see no transcoder.
                    Marshal.ReleaseComObject(this.transcoder);
                    this.transcoder = null;
                }
            }
        }

        /// <summary>
        /// Finishes this instance.
        /// </summary>
        public void Finish()
        {
            // Releases without cancelling, for use once the job has ended; calling it twice is
            // harmless because the field is null after the first call.
            if (this.transcoder != null)
            {
                Marshal.ReleaseComObject(this.transcoder);
                this.transcoder = null;
            }
        }

        /// <summary>
        /// Gets or sets the type.
        /// </summary>
        /// <value>The type.</value>
        public MediaKind MediaKind { get; set; }

        /// <summary>
        /// Gets a value indicating whether this instance is running.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is running; otherwise, <c>false</c>.
        /// </value>
        [SuppressMessage(
    "Microsoft.Design",
    "CA1031:DoNotCatchGeneralExceptionTypes")]
        public bool IsRunning
        {
            // Asks the transcoder for a fresh progress object on every read; only the running job
            // state gives true, while any other state, no transcoder, or an exception gives false.
            get
            {
                if (transcoder == null)
                {
                    return false;
                }

                INMTranscoderProgress progress = null;
                try
                {
                    // If GetTranscoderProgress returns null, the next call throws, the exception
                    // is traced, and the getter falls through to false.
                    progress = this.transcoder.GetTranscoderProgress();
                    return progress.GetJobState() == NMT_PROGRESS_JOBSTATE.NMT_JOBSTATE_RUNNING;
                }
                catch (Exception ex)
                {
                    MHStackTrace.Instance.Trace(ex);
                }
                finally
                {
                    // The finally block runs before the return at the job-state check completes,
                    // so the progress object is released on both the success and the failure path.
                    if (progress != null)
                    {
                        Marshal.ReleaseComObject(progress);
                        progress = null;
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// Creates this instance.
        /// </summary>
        [SuppressMessage(
    "Microsoft.Design",
    "CA1031:DoNotCatchGeneralExceptionTypes")]
        public void Create(double videoRotation, bool isAnalyzeAudio)
        {
            // The manager is only needed to create the transcoder; it is released in the finally
            // block whether creation succeeded or not.
            INMTranscoderManager manager = null;

            try
            {
                // The old subscription belongs to the old transcoder, which is released next, so
                // it is ended first; callers must call Subscribe again after Create.
                this.Unsubscribe();
                if (this.transcoder != null)
                {
                    // Clearing the field before creating means a failed creation leaves it null
                    // rather than pointing at the released object.
                    Marshal.ReleaseComObject(this.transcoder);
                    this.transcoder = null;
                }

                // Stored before any COM call, so the value stands even when creation then fails
                // and is traced.
                this.rotation = videoRotation;
                manager = new NMTranscoderManagerOutProcClass();
                // The audio-analysis flag wins over rotation: with isAnalyzeAudio true and
                // videoRotation 90, the audio-analysis transcoder is created, rotation stays 90,
                // and SourceConfiguration therefore takes its timeline branch.
                if (isAnalyzeAudio == true)
                {
                    this.transcoder = manager.CreateTranscoder("NMT.TranscoderId.AudioAnalysis..{73FDFF75-740D-4DE8-8375-B29B72913270}");
                }
                else if (this.rotation == 0)
                {
                    // Rotation exactly zero picks the file transcoder, which pairs with the
                    // file-list source configurator in SourceConfiguration.
                    this.transcoder = manager.CreateTranscoder("NMT.TranscoderId.File..{3E857FFE-9C32-4BC5-A1A7-016B2C4926EB}");
                }
                else
                {
                    // Any non-zero rotation picks the timeline transcoder, which pairs with the
                    // timeline source configurator in SourceConfiguration.
                    this.transcoder = manager.CreateTranscoder("NMT.TranscoderId.Timeline..{1DEEF8A5-F0C0-4179-ADD4-11DAD26F5E87}");
                }
            }
            catch (Exception ex)
            {
                MHStackTrace.Instance.Trace(ex);
            }
            finally
            {
                if (manager != null)
                {
                    Marshal.ReleaseComObject(manager);
                    manager = null;
                }
            }
        }

        /// <summary>
        /// Sources the configuration.
        /// </summary>
        [SuppressMessage(
    "Microsoft.Design",
    "CA1031:DoNotCatchGeneralExceptionTypes")]
        public void SourceConfiguration(string source, INMTranscoderProfileGeneric profile)
        {
            // A null profile ends the call without adding any source, even on the zero-rotation
            // path where the profile itself is not read.
            if (profile == null)
            {
                return;
            }

            INMTranscoderSource transcoderSource = null;
            INMTranscoderConfiguratorSourceFilesList sourceFilesList = null;
            INMTranscoderConfiguratorTimeline timeLine = null;
            NEE.NeTLParser parser = null;
            System.Runtime.InteropServices.ComTypes.IStream stream = null;
            try
            {
                if (transcoder != null)
                {

                    // The branch below repeats Create's rotation test, so the source configurator
                    // matches the kind of transcoder created.
                    transcoderSource = this.transcoder.GetTranscoderSource();
                    if (this.rotation == 0)
                    {
                        sourceFilesList = transcoderSource.GetSourceConfigurator("NMT.Configurator.Source.FilesList..{AC731C3E-B4CB-4369-9966-84BC8EA84F77}") as INMTranscoderConfiguratorSourceFilesList;
                        // The source string is added as given, with -1 as the position argument;
                        // the as cast yields null if the configurator has another type, and the
                        // call then throws and is traced.
                        sourceFilesList.AddFile(-1, source);
                    }
                    else
                    {
                        timeLine = transcoderSource.GetSourceConfigurator("NMT.Configurator.Source.Timeline..{EEFF1FFA-B69B-4420-ADC9-BAA3DA0213BF}") as INMTranscoderConfiguratorTimeline;
                        // A relative effects path is passed, so it is resolved by the transcoder
                        // side, not by this class.
                        timeLine.SetNeeEffectsBasePath("Effect//Effects");
                        INeTimeline neTimeline = null;
                        // The timeline provider comes from the composition container; when none is
                        // exported the timeline source gets no timeline and the method returns
                        // without error.
                        Elnolin.Sdk.Interfaces.INeTimelineProvider timeLineProvider = Elnolin.Sdk.CompositionHelper.Default.Container.GetExportedValueOrDefault<Elnolin.Sdk.Interfaces.INeTimelineProvider>();
                        if (timeLineProvider != null)
                        {
                            // Each dimension stays 0 when the profile's video container does not
                            // report that property, and 0 is then passed on to the timeline
                            // provider.
                            int height = 0;
                            int width = 0;
                            double frameRate = 0;
                            // Only the first video property container (index 0) of the profile
                            // supplies the size and frame rate.
                            INMProfilePropertyContainer videoPropertyContainer = profile.get_VideoPropertyContainer(0);
                            if (videoPropertyContainer.get_IsPropertySupported("NMT.VideoProperty.Height"))
                            {
                                // Invariant culture keeps parsing independent of the user's
                                // locale, so a string value "720" gives 720 on every machine.
                                height = Convert.ToInt32(videoPropertyContainer.get_PropertyValue("NMT.VideoProperty.Height"), CultureInfo.InvariantCulture);
                            }

                            if (videoPropertyContainer.get_IsPropertySupported("NMT.VideoProperty.Width"))
                            {
                                width = Convert.ToInt32(videoPropertyContainer.get_PropertyValue("NMT.VideoProperty.Width"), CultureInfo.InvariantCulture);
                            }

                            if (videoPropertyContainer.get_IsPropertySupported("NMT.VideoProperty.FrameRate"))
                            {
                                // With invariant culture a string value "29.97" parses to 29.97;
                                // under a culture with a decimal comma it would not read as
                                // intended.
                                frameRate = Convert.ToDouble(videoPropertyContainer.get_PropertyValue("NMT.VideoProperty.FrameRate"), CultureInfo.InvariantCulture);
                            }

                            // The source must be an absolute URI: a relative string like "a.jpg"
                            // makes the Uri constructor throw, which is caught and traced with no
                            // timeline added. Height is passed before width.
                            neTimeline = timeLineProvider.CreateTimelineForSlideshowEntity(new Uri(source), height, width, frameRate );
                            parser = new NeTLParserClass();
                            // The timeline object is serialized to an XML COM stream by the parser
                            // and added in that form.
                            stream = parser.Timeline2XMLStream( neTimeline as NEE.NeTimeline);
                            int count = timeLine.GetTimelineCount();
                            timeLine.AddTimeline(-1, stream);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MHStackTrace.Instance.Trace(ex);
            }
            finally
            {
                // Each interface obtained in the try block is released here, in
                // acquisition-independent order, and the null checks skip those never reached.
                if (transcoderSource != null)
                {
                    Marshal.ReleaseComObject(transcoderSource);
                }

                if (sourceFilesList != null)
                {
                    Marshal.ReleaseComObject(sourceFilesList);
                }

                if (timeLine != null)
                {
                    Marshal.ReleaseComObject(timeLine);
                }

                if (stream != null)
                {
                    Marshal.ReleaseComObject(stream);
                }

                if (parser != null)
                {
                    Marshal.ReleaseComObject(parser);
                }
            }
        }

        /// <summary>
        /// Targets the configuration.
        /// </summary>
        [SuppressMessage(
    "Microsoft.Design",
    "CA1031:DoNotCatchGeneralExceptionTypes")]
        public void TargetConfiguration(String tempDirectory)
        {
            // Fetches the target configurator and sets the output folder; does nothing when no
            // transcoder exists.
            INMTranscoderTarget transcoderTarget = null;
            INMTranscoderConfiguratorFolderPath folderPath = null;
            try
            {
                if (transcoder != null)
                {
                    transcoderTarget = transcoder.GetTranscoderTarget();
                    // The as cast yields null for an unexpected configurator type; SetPath then
                    // throws and the exception is traced, leaving tempPath unchanged.
                    folderPath = transcoderTarget.GetTargetConfigurator("NMT.Configurator.FolderPath..{89A43AF7-51A1-48a3-B6FE-A144745657D5}") as INMTranscoderConfiguratorFolderPath;
                    folderPath.SetPath(tempDirectory);
                    // Recorded only after SetPath returned, so TargetTempPath reports the folder
                    // that was actually applied.
                    tempPath = tempDirectory;
                    // Logs both the requested folder and the folder the configurator reports back,
                    // so the two can be compared in the trace.
                    System.Diagnostics.Trace.TraceInformation("Path A {0}, \n Path B {1}", tempDirectory, folderPath.GetPath());
                }
            }
            catch (Exception ex)
            {
                MHStackTrace.Instance.Trace(ex);
            }
            finally
            {
                // Both interfaces are handed to IfNotNullInvoke with Marshal.ReleaseComObject,
                // including when the try block stopped before obtaining them.
                transcoderTarget.IfNotNullInvoke(Marshal.ReleaseComObject);
                folderPath.IfNotNullInvoke(Marshal.ReleaseComObject);
            }
        }

        /// <summary>
        /// Sets the profile path.
        /// </summary>
        [SuppressMessage(
    "Microsoft.Design",
    "CA1031:DoNotCatchGeneralExceptionTypes")]
        public void SetProfilePath()
        {
            INMTranscoderOptions options = null;
            INMTranscoderOptionNeroDigitalExtraProfile configId = null;

            try
            {
                // Skipped for video, so MediaKind must be set before this call; for every other
                // kind the extra-profile option receives the SMC folder.
                if (this.transcoder != null && MediaKind != MediaKind.Video)
                {
                    options = this.transcoder.GetTranscoderOptions();
                    configId = options.GetOption("NMT.Option.NeroDigital.Extra..{2A559108-381C-413d-AD73-E8DD495A3B57}") as INMTranscoderOptionNeroDigitalExtraProfile;
                       // Hands the folder kept in path2profiles to the option; the profile file
                       // names themselves are not passed.
                       configId.SetExtraProfilePath(path2profiles);
                }
            }
            catch (Exception ex)
            {
                MHStackTrace.Instance.Trace(ex);
            }
            finally
            {
                configId.IfNotNullInvoke(Marshal.ReleaseComObject);
                options.IfNotNullInvoke(Marshal.ReleaseComObject);
            }
        }

        /// <summary>
        /// Profiles the configuration.
        /// </summary>
        [SuppressMessage(
    "Microsoft.Design",
    "CA1031:DoNotCatchGeneralExceptionTypes")]
        public void ProfileConfiguration(INMTranscoderProfileGeneric profile)
        {
            // Sets the profile on the root's last child item, found through its child count.
            INMTranscoderItemConfigurator rootItemConfigurator = null;
            INMTranscoderItemConfigurator childItemConfigurator = null;
            INMTranscoderOptions options = null;
            try
            {
                if (transcoder != null)
                {
                    rootItemConfigurator = transcoder.GetRootItemConfigurator();
                    int childItemNumber = rootItemConfigurator.GetChildItemCount();
                  
                    // The last child is addressed by count minus one: with three children the id
                    // at index 2 is used. OutputFileName, SetOutputFileName, SetOutputTitle,
                    // SetNormalizeFactor, NormalizeFactor, EstimatedOutputSize and OutputTitle
                    // follow the same pattern.
                    string childItemId = rootItemConfigurator.GetChildItemId(childItemNumber - 1);
                    childItemConfigurator = rootItemConfigurator.GetChildItemConfigurator(childItemId);
                    options = childItemConfigurator.GetItemOptions();

                    // The option ids are listed first, so the profile is set only when the item
                    // actually offers the generic-profile option; otherwise the method ends
                    // quietly with nothing changed.
                    for (int i = 0; i < options.GetOptionCount(); ++i)
                    {
                        if (options.GetOptionId(i) == "NMT.Option.GenericProfile..{0C4FC8A3-7271-4791-99D7-197377058D9D}")
                        {

                            // The loop stops at the first matching id whether or not the cast
                            // succeeds, so a failed cast also leaves the profile unset.
                            INMTranscoderOptionGenericProfile generic = options.GetOption("NMT.Option.GenericProfile..{0C4FC8A3-7271-4791-99D7-197377058D9D}") as INMTranscoderOptionGenericProfile;
                            if (generic == null)
                            {
                                break;
                            }

                            generic.Profile = profile;
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MHStackTrace.Instance.Trace(ex);
            }
            finally
            {
                rootItemConfigurator.IfNotNullInvoke(Marshal.ReleaseComObject);
                childItemConfigurator.IfNotNullInvoke(Marshal.ReleaseComObject);
                options.IfNotNullInvoke(Marshal.ReleaseComObject);
            }
        }

        /// <summary>
        /// Sets the hardware acceleration.
        /// </summary>
        [SuppressMessage(
    "Microsoft.Design",
    "CA1031:DoNotCatchGeneralExceptionTypes")]
        public void SetHardwareAcceleration(INMTranscoderProfileGeneric profile)
        {
            // Without a profile there is nothing to write to, so no helper is created.
            if (profile == null)
            {
                return;
            }

            NMTNDSystemEnumeratorHelperClass helper = null;
            try
            {
                // The helper reports accelerator properties as indexed name/value pairs, read
                // below by index.
                helper = new NMTNDSystemEnumeratorHelperClass();
                int acceleratorPropertyCount = 0;
                helper.GetPropertyCount(out acceleratorPropertyCount);
                // Stays as the no-acceleration id when no property is enabled, and is written to
                // the profile in that case too.
                string acceleratorId = "HardwareAcceleration.None";

                // The loop ranks the choices: CUDA overrides anything, ATI Stream replaces only
                // none or Intel, and Intel replaces only none. With enabled Intel then ATI entries
                // the result is AtiStream; an enabled CUDA entry at any position gives NVidiaCuda.
                for (int i = 0; i < acceleratorPropertyCount; ++i)
                {
                    string propertyValue;

                    helper.GetPropertyValue(i, out propertyValue);

                    // The value is checked first, so a name is fetched only for entries reported
                    // as enabled.
                    if (HardAcceleratorEnabled.Equals(propertyValue, StringComparison.OrdinalIgnoreCase)
                       || HardAcceleratorEnabledNew.Equals(propertyValue, StringComparison.OrdinalIgnoreCase)
                       || HardAcceleratorEnabled_FULLHD_NOINTERLACED.Equals(propertyValue, StringComparison.OrdinalIgnoreCase) )
                    {
                        string propertyName;
                        helper.GetPropertyName(i, out propertyName);

                        if (HardAcceleratorCUDA.Equals(propertyName, StringComparison.OrdinalIgnoreCase))
                        {
                            acceleratorId = "HardwareAcceleration.NVidiaCuda";
                        }
                        else if (HardAcceleratorATIStream.Equals(propertyName, StringComparison.OrdinalIgnoreCase))
                        {
                            // Prevents an earlier CUDA choice from being downgraded to ATI Stream.
                            if (acceleratorId.Equals("HardwareAcceleration.None", StringComparison.OrdinalIgnoreCase) ||
                                acceleratorId.Equals("HardwareAcceleration.IntelMsdk", StringComparison.OrdinalIgnoreCase))
                            {
                                acceleratorId = "HardwareAcceleration.AtiStream";
                            }
                        }
                        else if (HardAcceleratorIntel.Equals(propertyName, StringComparison.OrdinalIgnoreCase) &&
                            acceleratorId.Equals("HardwareAcceleration.None", StringComparison.OrdinalIgnoreCase))
                        {
                            acceleratorId = "HardwareAcceleration.IntelMsdk";
                        }
                    }
                }

                // Always overwrites the profile's acceleration property, so a value set there
                // earlier is replaced even when the result is none.
                profile.PropertyContainer.set_PropertyValue("NMT.GeneralProperty.HardwareAcceleration", acceleratorId);

                Trace.TraceInformation(acceleratorId);
            }
            catch (Exception ex)
            {
                MHStackTrace.Instance.Trace(ex);
            }
            finally
            {
                if (helper != null)
                {
                    Marshal.ReleaseComObject(helper);
                }
            }
        }

        /// <summary>
        /// Gets the name of the output file.
        /// </summary>
        /// <value>The name of the output file.</value>
        [SuppressMessage(
    "Microsoft.Design",
    "CA1031:DoNotCatchGeneralExceptionTypes")]
        public string OutputFileName
        {
            // Reads the file name of the last child item; it is empty when there is no transcoder
            // or an exception is traced before the name is read.
            get
            {
                INMTranscoderItemConfigurator rootItemConfigurator = null;
                INMTranscoderItemConfigurator childItemConfigurator = null;
                INMTranscoderOptions options = null;
                INMTranscoderOptionSetOutputFileName setOutput = null;
                string strFilePath = string.Empty;

                try
                {
                    if (this.transcoder != null)
                    {
                        rootItemConfigurator = this.transcoder.GetRootItemConfigurator();
                        int childItemNumber = rootItemConfigurator.GetChildItemCount();
                        string childItemId = rootItemConfigurator.GetChildItemId(childItemNumber - 1);
                        childItemConfigurator = rootItemConfigurator.GetChildItemConfigurator(childItemId);
                        options = childItemConfigurator.GetItemOptions();
                        // The as cast gives null for an unexpected option type; the next call then
                        // throws and is traced, and the getter returns the empty string.
                        setOutput = options.GetOption("NMT.Option.SetOutputFileName..{9A3EF1F8-2EE8-4217-A8F4-DF89A4F4D26A}") as INMTranscoderOptionSetOutputFileName;
                        bool isAutoComplete = false;
                        // The auto-complete flag is read but discarded; only the path is returned.
                        setOutput.GetFileName(out strFilePath, out isAutoComplete);
                    }
                }
                catch (Exception ex)
                {
                    MHStackTrace.Instance.Trace(ex);
                }
                finally
                {
                    rootItemConfigurator.IfNotNullInvoke(Marshal.ReleaseComObject);
                    childItemConfigurator.IfNotNullInvoke(Marshal.ReleaseComObject);
                    options.IfNotNullInvoke(Marshal.ReleaseComObject);
                    setOutput.IfNotNullInvoke(Marshal.ReleaseComObject);
                }

                return strFilePath;
            }
        }

        /// <summary>
        /// Sets the name of the output file.
        /// </summary>
        /// <param name="fileName">Name of the file.</param>
        [SuppressMessage(
    "Microsoft.Design",
    "CA1031:DoNotCatchGeneralExceptionTypes")]
        public void SetOutputFileName(string fileName)
        {
            INMTranscoderItemConfigurator rootItemConfigurator = null;
            INMTranscoderItemConfigurator childItemConfigurator = null;
            INMTranscoderOptions options = null;
            INMTranscoderOptionSetOutputFileName setOutput = null;

            try
            {
                // Writes the file name into the last child item's output option; no transcoder
                // means nothing is written.
                if (transcoder != null)
                {
                    rootItemConfigurator = transcoder.GetRootItemConfigurator();
                    int childItemNumber = rootItemConfigurator.GetChildItemCount();
                    string childItemId = rootItemConfigurator.GetChildItemId(childItemNumber - 1);
                    childItemConfigurator = rootItemConfigurator.GetChildItemConfigurator(childItemId);
                    options = childItemConfigurator.GetItemOptions();
                    setOutput = options.GetOption("NMT.Option.SetOutputFileName..{9A3EF1F8-2EE8-4217-A8F4-DF89A4F4D26A}") as INMTranscoderOptionSetOutputFileName;
                    // The name is passed unchanged together with a false flag; a failure is traced
                    // and not reported to the caller.
                    setOutput.SetFileName(fileName, false);
                }
            }
            catch (Exception ex)
            {
                MHStackTrace.Instance.Trace(ex);
            }
            finally
            {
                rootItemConfigurator.IfNotNullInvoke(Marshal.ReleaseComObject);
                childItemConfigurator.IfNotNullInvoke(Marshal.ReleaseComObject);
                options.IfNotNullInvoke(Marshal.ReleaseComObject);
                setOutput.IfNotNullInvoke(Marshal.ReleaseComObject);
            }
        }

        /// <summary>
        /// Sets the output title.
        /// </summary>
        /// <param name="title">The output title.</param>
        [SuppressMessage(
    "Microsoft.Design",
    "CA1031:DoNotCatchGeneralExceptionTypes")]
        public void SetOutputTitle(string title)
        {
            INMTranscoderItemConfigurator rootItemConfigurator = null;
            INMTranscoderItemConfigurator childItemConfigurator = null;
            INMTranscoderOptions options = null;
            INMTranscoderOptionEditMetaData editMetaData = null;
            NMCoFoundationLib.INMCFStringVariantDictionary metaData = null;
            try
            {
                // Sets the title as a read-modify-write on the last child's metadata.
                if (this.transcoder != null)
                {
                    rootItemConfigurator = this.transcoder.GetRootItemConfigurator();
                    int childItemNumber = rootItemConfigurator.GetChildItemCount();
                    string childItemId = rootItemConfigurator.GetChildItemId(childItemNumber - 1);
                    childItemConfigurator = rootItemConfigurator.GetChildItemConfigurator(childItemId);
                    options = childItemConfigurator.GetItemOptions();
                    editMetaData = options.GetOption("NMT.Option.EditMetaData..{FAC4F2CE-304C-480d-BDC1-5C31C3368F88}") as INMTranscoderOptionEditMetaData;
                    // The existing dictionary is fetched, changed and written back as a whole, so
                    // any other entries it already holds are sent back along with the new title.
                    metaData = editMetaData.GetMetaData();
                    metaData.SetValue("NMT.MetaData.Title", title);
                    // The explicit cast throws InvalidCastException if the dictionary object does
                    // not implement the const interface, and that is caught and traced like any
                    // other failure.
                    editMetaData.SetMetaData((NMCoFoundationLib.INMCFConstStringVariantDictionary)metaData);
                }
            }
            catch (Exception ex)
            {
                MHStackTrace.Instance.Trace(ex);
            }
            finally
            {
                rootItemConfigurator.IfNotNullInvoke(Marshal.ReleaseComObject);
                childItemConfigurator.IfNotNullInvoke(Marshal.ReleaseComObject);
                options.IfNotNullInvoke(Marshal.ReleaseComObject);
                editMetaData.IfNotNullInvoke(Marshal.ReleaseComObject);
                metaData.IfNotNullInvoke(Marshal.ReleaseComObject);
            }
        }

        /// <summary>
        /// Sets the normalize factor.
        /// </summary>
        /// <param name="normalizeFactor">The factor.</param>
        [SuppressMessage(
    "Microsoft.Design",
    "CA1031:DoNotCatchGeneralExceptionTypes")]
        public void SetNormalizeFactor(double normalizeFactor)
        {
            INMTranscoderItemConfigurator rootItemConfigurator = null;
            INMTranscoderItemConfigurator childItemConfigurator = null;
            INMTranscoderOptions options = null;
            INMTranscoderOptionAudioNormalize normalize = null;
            try
            {
                // Writes to the last child item's normalize option; NormalizeFactor reads a factor
                // from an analysis-result option instead.
                if (this.transcoder != null)
                {
                    rootItemConfigurator = this.transcoder.GetRootItemConfigurator();
                    int childItemNumber = rootItemConfigurator.GetChildItemCount();
                    string childItemId = rootItemConfigurator.GetChildItemId(childItemNumber - 1);
                    childItemConfigurator = rootItemConfigurator.GetChildItemConfigurator(childItemId);
                    options = childItemConfigurator.GetItemOptions();
                    normalize = options.GetOption("NMT.Option.AudioNormalize..{E0A4E940-9C11-4335-A689-0913038172E3}") as INMTranscoderOptionAudioNormalize;
                    // When the item offers no normalize option, the cast yields null and the call
                    // ends quietly with normalization unchanged.
                    if (normalize != null)
                    {
                        // Normalization is switched on before the factor is set, so calling this
                        // always enables it, even for a factor of 0.
                        normalize.Enabled = true;
                        normalize.SetNormalizeFactor(normalizeFactor);
                    }
                }
            }
            catch (Exception ex)
            {
                MHStackTrace.Instance.Trace(ex);
            }
            finally
            {
                rootItemConfigurator.IfNotNullInvoke(Marshal.ReleaseComObject);
                childItemConfigurator.IfNotNullInvoke(Marshal.ReleaseComObject);
                options.IfNotNullInvoke(Marshal.ReleaseComObject);
                normalize.IfNotNullInvoke(Marshal.ReleaseComObject);
            }
        }

        /// <summary>
        /// Gets the Normalize factor.
        /// </summary>
        /// <value>The Normalize factor.</value>
        [SuppressMessage(
    "Microsoft.Design",
    "CA1031:DoNotCatchGeneralExceptionTypes")]
        public double NormalizeFactor
        {
            // Returns 0 when there is no transcoder, no analysis-result option on the last child
            // item, a failed cast, or a traced exception.
            get
            {
                INMTranscoderItemConfigurator rootItemConfigurator = null;
                INMTranscoderItemConfigurator childItemConfigurator = null;
                INMTranscoderOptions options = null;
                INMTranscoderOptionAudioAnalysisResult audio = null;
                double normalizeFactor = 0;
                try
                {
                    if (this.transcoder != null)
                    {
                        rootItemConfigurator = this.transcoder.GetRootItemConfigurator();
                        int childItemNumber = rootItemConfigurator.GetChildItemCount();
                        string childItemId = rootItemConfigurator.GetChildItemId(childItemNumber - 1);
                        childItemConfigurator = rootItemConfigurator.GetChildItemConfigurator(childItemId);
                        options = childItemConfigurator.GetItemOptions();

                        // As in ProfileConfiguration, the option ids are scanned so the factor is
                        // read only when the item offers the analysis-result option; the loop
                        // stops at the first match.
                        for (int i = 0; i < options.GetOptionCount(); ++i)
                        {
                            if (options.GetOptionId(i) == "NMT.Option.AudioAnalysisResult..{9F9B3027-75E7-4133-916F-A7B0E20474DC}")
                            {
                                audio = options.GetOption("NMT.Option.AudioAnalysisResult..{9F9B3027-75E7-4133-916F-A7B0E20474DC}") as INMTranscoderOptionAudioAnalysisResult;
                                if (audio == null)
                                {
                                    break;
                                }

                                // The factor is read from the result object's normalizeFactor
                                // member as it stands at call time.
                                normalizeFactor = audio.normalizeFactor;
                                break;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    MHStackTrace.Instance.Trace(ex);
                }
                finally
                {
                    rootItemConfigurator.IfNotNullInvoke(Marshal.ReleaseComObject);
                    childItemConfigurator.IfNotNullInvoke(Marshal.ReleaseComObject);
                    options.IfNotNullInvoke(Marshal.ReleaseComObject);
                    audio.IfNotNullInvoke(Marshal.ReleaseComObject);
                }

                return normalizeFactor;
            }
        }

        /// <summary>
        /// Subscribes to events regarding the TranscoderProgress.
        /// </summary>
        /// <param name="eventQueue">The event queue.</param>
        /// <param name="context">The context.</param>
        [SuppressMessage(
    "Microsoft.Design",
    "CA1031:DoNotCatchGeneralExceptionTypes")]
        public void Subscribe(INMCFEventQueue eventQueue, INMCFEventContext context)
        {
            // Keeps at most one subscription: the old one is ended first, and if no transcoder
            // exists the instance is left with none.
            try
            {
                this.Unsubscribe();
                if (this.transcoder != null)
                {
                    // The event queue and context are passed straight to the transcoder; the
                    // returned subscription is kept until Unsubscribe or the next Create.
                    this.eventSubscription = transcoder.SubscribeForEvents(eventQueue, context);
                }
            }
            catch (Exception ex)
            {
                MHStackTrace.Instance.Trace(ex);
            }
        }

        /// <summary>
        /// Unsubscribes from the current event subscription.
        /// </summary>
        [SuppressMessage(
    "Microsoft.Design",
    "CA1031:DoNotCatchGeneralExceptionTypes")]
        public void Unsubscribe()
        {
            // A second call does nothing, because the field is cleared after the first.
            if (this.eventSubscription != null)
            {
                try
                {
                    // A failing Unsubscribe is only traced; the object is still released and the
                    // field cleared, so the instance never holds a half-ended subscription.
                    this.eventSubscription.Unsubscribe();
                }
                catch (Exception ex)
                {
                    MHStackTrace.Instance.Trace(ex);
                }

                Marshal.ReleaseComObject(this.eventSubscription);
                this.eventSubscription = null;
            }
        }

        /// <summary>
        /// Starts this instance.
        /// </summary>
        /// <returns><c>true</c> if the transcoder was started; otherwise, <c>false</c>.</returns>
        [SuppressMessage(
    "Microsoft.Design",
    "CA1031:DoNotCatchGeneralExceptionTypes")]
        public bool Run()
        {
            // Before starting, disables audio streams under the root's first child item whose
            // stream format is "HDA" (exact case) or "UNKNOWN" (any case), then starts the job.
            try
            {
                if (this.transcoder != null)
                {
                    INMTranscoderItemConfigurator rootItemConfigurator = null;
                    INMTranscoderOptionUseItem oUseItem = null;
                    try
                    {
                        rootItemConfigurator = this.transcoder.GetRootItemConfigurator();
                        // Unlike the configuration members, which use the last child, this looks
                        // at the child at index 0 and then walks that child's own sub-items.
                        string childItemId = rootItemConfigurator.GetChildItemId(0);
                        INMTranscoderItemConfigurator childItemConfigurator = rootItemConfigurator.GetChildItemConfigurator(childItemId);
                        int childItemNumber = childItemConfigurator.GetChildItemCount();
                        for (int index = 0; index < childItemNumber; ++index)
                        {
                            childItemId = childItemConfigurator.GetChildItemId(index);
                            INMTranscoderItemConfigurator subChildItemConfigurator = childItemConfigurator.GetChildItemConfigurator(childItemId);
                            NMCoFoundationLib.INMCFConstStringVariantDictionary metaInfoForItem = subChildItemConfigurator.GetItemMetaInformation();
                            // The as casts give null for missing or non-string values, and null
                            // matches neither test below, so such items stay enabled.
                            string itemType = metaInfoForItem.GetValue("NMT.MetaData.Item.Type") as string;
                            string itemFormat = metaInfoForItem.GetValue("NMT.MetaData.StreamFormat") as string;

                            if (itemType == "Item.Type.StreamAudio")
                            {
                                // The "HDA" test uses ==, which is case-sensitive, while "UNKNOWN"
                                // is compared with OrdinalIgnoreCase, so "unknown" also matches.
                                if (itemFormat == "HDA" || String.Compare(itemFormat, "UNKNOWN", StringComparison.OrdinalIgnoreCase) == 0)
                                {
                                    oUseItem = subChildItemConfigurator.GetItemOptions().GetOption("NMT.Option.UseItem..{CC15DC07-B626-4ee8-892C-9B5819C304DA}") as INMTranscoderOptionUseItem;
                                    if (oUseItem != null)
                                    {
                                        // Only the use-item state is changed; the stream stays
                                        // part of the item list but is marked disabled.
                                        oUseItem.SetUseItem(NMT_OPTION_USEITEM_STATE.NMT_OPTION_USEITEM_STATEDISABLED);
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure while disabling streams is traced and does not stop the job
                        // from starting below.
                        MHStackTrace.Instance.Trace(ex);
                    }
                    finally
                    {
                        Marshal.ReleaseComObject(rootItemConfigurator);
                        if (oUseItem != null)
                        {
                            Marshal.ReleaseComObject(oUseItem);
                        }
                    }
                    // Returns true as soon as the start call returns; it does not wait for the
                    // job. A failing start is caught by the outer handler, which returns false.
                    this.transcoder.StartTranscoder();
                    return true;
                }
            }
            catch (Exception ex)
            {
                MHStackTrace.Instance.Trace(ex);
            }

            return false;
        }

        /// <summary>
        /// Gets the progress.
        /// </summary>
        /// <returns>The progress of the transcoder.</returns>
        [SuppressMessage(
    "Microsoft.Design",
    "CA1031:DoNotCatchGeneralExceptionTypes")]
        public double GetProgress()
        {
            // Returns 0.0 when there is no transcoder or no progress object; this overload has no
            // catch, so exceptions from the COM calls reach the caller.
            double progress = 0.0;
          

            if (this.transcoder != null)
            {
                INMTranscoderProgress transProgress = null;
                try
                {
                    transProgress = this.transcoder.GetTranscoderProgress();
                    if (transProgress != null)
                    {
                        progress = transProgress.GetProgress();
                    }
                }
                finally
                {
                    if (transProgress != null)
                    {
                        Marshal.ReleaseComObject(transProgress);
                    }
                }
            }

            return progress;
        }

        /// <summary>
        /// Gets the progress.
        /// </summary>
        /// <returns>The progress of the child job.</returns>
        [SuppressMessage(
    "Microsoft.Design",
    "CA1031:DoNotCatchGeneralExceptionTypes")]
        public double GetProgress(int childIndex)
        {
            // Reads the progress of the child job at the given index; an invalid index or any
            // other failure is traced and 0.0 is returned.
            double progress = 0.0;

            if (this.transcoder != null)
            {
                INMTranscoderProgress transProgress = null;
                INMTranscoderProgress transProgressChild = null;
                try
                {
                    transProgress = transcoder.GetTranscoderProgress();
                    transProgressChild = transProgress.GetChildProgress(childIndex);
                    progress = transProgressChild.GetProgress();
                }
                catch (Exception ex)
                {
                    MHStackTrace.Instance.Trace(ex);
                }
                finally
                {
                    // Both progress objects are released separately, each only if it was obtained.
                    if (transProgress != null)
                    {
                        Marshal.ReleaseComObject(transProgress);
                    }

                    if (transProgressChild != null)
                    {
                        Marshal.ReleaseComObject(transProgressChild);
                    }
                }
            }

            return progress;
        }

        /// <summary>
        /// Gets the estimated size of the output.
        /// </summary>
        /// <value>The size of the output.</value>
        [SuppressMessage(
    "Microsoft.Design",
    "CA1031:DoNotCatchGeneralExceptionTypes")]
        public long EstimatedOutputSize
        {
            // Reads the estimate from the last child item's estimate-size option; 0 is returned
            // when there is no transcoder or an exception is traced.
            get
            {
                long outputSize = 0;
                INMTranscoderOptions option = null;
                INMTranscoderOptionEstimatedOutputSize estimateSize = null;
                INMTranscoderItemConfigurator rootItemConfigurator = null;
                INMTranscoderItemConfigurator childItemConfigurator = null;

                try
                {
                    if (this.transcoder != null)
                    {
                        rootItemConfigurator = transcoder.GetRootItemConfigurator();
                        int childItemNumber = rootItemConfigurator.GetChildItemCount();
                        string childItemId = rootItemConfigurator.GetChildItemId(childItemNumber - 1);
                        childItemConfigurator = rootItemConfigurator.GetChildItemConfigurator(childItemId);
                        option = childItemConfigurator.GetItemOptions();
                        estimateSize = option.GetOption("NMT.Option.EstimateSize..{F786BA81-ECA2-4a9e-BE25-5922AC495FFB}") as INMTranscoderOptionEstimatedOutputSize;
                        outputSize = estimateSize.GetEstimatedOutputSize();
                    }
                }
                catch (Exception ex)
                {
                    MHStackTrace.Instance.Trace(ex);
                }
                finally
                {
                    rootItemConfigurator.IfNotNullInvoke(Marshal.ReleaseComObject);
                    childItemConfigurator.IfNotNullInvoke(Marshal.ReleaseComObject);
                    option.IfNotNullInvoke(Marshal.ReleaseComObject);
                    estimateSize.IfNotNullInvoke(Marshal.ReleaseComObject);
                }

                return outputSize;
            }
        }

        /// <summary>
        /// Cancels this instance.
        /// </summary>
        [SuppressMessage(
    "Microsoft.Design",
    "CA1031:DoNotCatchGeneralExceptionTypes")]
        public void Cancel()
        {
            // Cancels the job but keeps the transcoder, so Finish or FinalEnd is still needed to
            // release it.
            if (this.transcoder != null)
            {
                try
                {
                    this.transcoder.CancelTranscoder();
                }
                catch (Exception ex)
                {
                    MHStackTrace.Instance.Trace(ex);
                }
            }
        }

        /// <summary>
        /// Determines whether [is neroDigital profile existing].
        /// </summary>
        [SuppressMessage(
    "Microsoft.Design",
    "CA1031:DoNotCatchGeneralExceptionTypes")]
        public bool IsNeroDigitalProfileExisting(string target)
        {
             // The only member here that throws for bad input: a null target raises
             // ArgumentNullException before the try block.
             if (target == null)
            {
                throw new ArgumentNullException("target");
            }

            bool isProfileExisting = false;
            try
            {
                int start2find = target.IndexOf("psp://", 0, StringComparison.CurrentCulture);
                string profileFile = path2profiles;
                // Because path2profiles is never empty, one of the two file names is always
                // appended.
                if (path2profiles.Length > 0 && start2find != -1)
                {
                    profileFile += strProfilePSP;
                }
                else if (path2profiles.Length > 0)
                {
                    profileFile += strProfileNormal;
                }

                // Reports only whether the file is present in the SMC folder; its contents are not
                // checked.
                isProfileExisting = File.Exists(profileFile);
            }
            catch (Exception ex)
            {
                MHStackTrace.Instance.Trace(ex);
            }

            return isProfileExisting;

            
        }

        /// <summary>
        /// Returns the job state and error code, that occurs when a file is transcoded.
        /// </summary>
        /// <returns>The job state and error codes.</returns>
        [SuppressMessage(
    "Microsoft.Design",
    "CA1031:DoNotCatchGeneralExceptionTypes")]
        public JobResult ReturnJobStateAndErrorCode()
        {
            // Starts from the failure state with no error code, so without a transcoder, or when
            // an exception stops the reads below, the caller sees failure unless the job state was
            // already read.
            JobResult jobResult = new JobResult();
            jobResult.JobState = NMT_PROGRESS_JOBSTATE.NMT_JOBSTATE_FAILURE;
            jobResult.ErrorCode = NMT_ErrorCode.NMT_ERROR_NONE;
            jobResult.ChildJobState = NMT_PROGRESS_JOBSTATE.NMT_JOBSTATE_FAILURE;
            jobResult.ChildErrorCode = NMT_ErrorCode.NMT_ERROR_NONE;
            if (this.transcoder != null)
            {
                INMTranscoderProgress transProgress = null;
                INMTranscoderOptions options = null;
                INMTranscoderProgressOptionErrorReport errorReporter = null;
                try
                {
                    transProgress = transcoder.GetTranscoderProgress();
                    // The job state is read before the error code, so if reading the error report
                    // fails, the result keeps the real state with no error code.
                    jobResult.JobState = transProgress.GetJobState();
                    options = transProgress.GetProgressOptions();
                    // The as cast gives null for an unexpected option type; GetErrorCode then
                    // throws, which is traced, and ErrorCode stays at none.
                    errorReporter = options.GetOption("NMT.Option.Error.Report..{B009C759-BB1F-4619-918D-8EC4B6532A24}") as INMTranscoderProgressOptionErrorReport;
                    jobResult.ErrorCode = errorReporter.GetErrorCode();

                    // Child details are filled in only for the multiple-errors state, and only
                    // from the first child (index 0); for every other state the child fields keep
                    // their failure/none defaults.
                    if (jobResult.JobState == NMT_PROGRESS_JOBSTATE.NMT_JOBSTATE_MULTIPLE_ERRORS)
                    {
                        if (transProgress.GetChildProgressCount() > 0)
                        {
                            INMTranscoderProgress childProgress = transProgress.GetChildProgress(0);
                            INMTranscoderOptions childOptions = childProgress.GetProgressOptions();
                            INMTranscoderProgressOptionErrorReport childErrorReporter = childOptions.GetOption("NMT.Option.Error.Report..{B009C759-BB1F-4619-918D-8EC4B6532A24}") as INMTranscoderProgressOptionErrorReport;
                            jobResult.ChildErrorCode = childErrorReporter.GetErrorCode();
                            jobResult.ChildJobState = childProgress.GetJobState();
                            // The child's progress, options and error report are released right
                            // after use, inside the try block.
                            Marshal.ReleaseComObject(childProgress);
                            childProgress = null;
                            Marshal.ReleaseComObject(childOptions);
                            Marshal.ReleaseComObject(childErrorReporter);
                            childErrorReporter = null;
                        }
                    }
                }
                catch (Exception ex)
                {
                    MHStackTrace.Instance.Trace(ex);
                }
                finally
                {
                    // The parent progress objects are released in the finally block.
                    Marshal.ReleaseComObject(transProgress);
                    Marshal.ReleaseComObject(options);
                    Marshal.ReleaseComObject(errorReporter);
                }
            }

            return jobResult;
        }

        /// <summary>
        /// Gets temporary path
        /// </summary>
        public string TargetTempPath
        {
            // Null until TargetConfiguration has applied a folder; Create, Finish and FinalEnd do
            // not clear it, so it can still name the previous job's folder.
            get 
            {
                return this.tempPath; 
            }
        }

        /// <summary>
        /// Gets the output title.
        /// </summary>
        /// <value>The output title.</value>
        [SuppressMessage(
    "Microsoft.Design",
    "CA1031:DoNotCatchGeneralExceptionTypes")]
        public string OutputTitle
        {
            // Reads the title from the last child item's metadata; it is empty when there is no
            // transcoder or the read fails before the title is assigned.
            get
            {
                string title = string.Empty;
                INMTranscoderItemConfigurator rootItemConfigurator = null;
                INMTranscoderItemConfigurator childItemConfigurator = null;
                INMTranscoderOptions options = null;
                INMTranscoderOptionEditMetaData editMetaData = null;
                NMCoFoundationLib.INMCFStringVariantDictionary metaData = null;

                try
                {
                    if (this.transcoder != null)
                    {
                        rootItemConfigurator = this.transcoder.GetRootItemConfigurator();
                        int childItemNumber = rootItemConfigurator.GetChildItemCount();
                        string childItemId = rootItemConfigurator.GetChildItemId(childItemNumber - 1);
                        childItemConfigurator = rootItemConfigurator.GetChildItemConfigurator(childItemId);
                        options = childItemConfigurator.GetItemOptions();
                        editMetaData = options.GetOption("NMT.Option.EditMetaData..{FAC4F2CE-304C-480d-BDC1-5C31C3368F88}") as INMTranscoderOptionEditMetaData;
                        metaData = editMetaData.GetMetaData();
                        // The as cast yields null when the title entry is missing or is not a
                        // string, so the property can return null rather than an empty string.
                        title = metaData.GetValue("NMT.MetaData.Title") as string;
                    }
                }
                catch (Exception ex)
                {
                    MHStackTrace.Instance.Trace(ex);
                }
                finally
                {
                    rootItemConfigurator.IfNotNullInvoke(Marshal.ReleaseComObject);
                    childItemConfigurator.IfNotNullInvoke(Marshal.ReleaseComObject);
                    options.IfNotNullInvoke(Marshal.ReleaseComObject);
                    editMetaData.IfNotNullInvoke(Marshal.ReleaseComObject);
                    metaData.IfNotNullInvoke(Marshal.ReleaseComObject);
                }

                return title;
            }
        }
    }
}
