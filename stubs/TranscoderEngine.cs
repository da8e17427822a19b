// Stands in for the transcoder's COM type libraries: NMTTranscoderLib (the transcoder), NEE (the
// timeline parser) and the NMCoFoundationLib event, dictionary and enumerator interfaces.
// The engine is not rebuilt: creating one of its COM classes throws COMException 0x80040154
// (class not registered), as on a machine where the engine is not installed.

namespace NMCoFoundationLib
{
    public interface INMCFEvent
    {
    }

    public interface INMCFNamedEvent : INMCFEvent
    {
        string GetName();
    }

    public interface INMCFEventContext
    {
    }

    public interface INMCFEventQueue
    {
        bool GetNonBlockingMode();

        void SetNonBlockingMode(bool vbNonBLockingMode);

        bool HasEvents();

        INMCFEvent PeekEvent();

        void PushEvent(INMCFEvent pEvent);

        INMCFEvent WaitEvent(int nTimeOutMillis);
    }

    public interface INMCFEventSubscription
    {
        void Unsubscribe();
    }

    public interface INMCFConstStringVariantDictionary
    {
        object GetValue(string key);
    }

    public interface INMCFStringVariantDictionary : INMCFConstStringVariantDictionary
    {
        void SetValue(string key, object value);
    }

    public interface INMCFStringEnumerator
    {
        bool MoveNext();

        string GetCurrent();
    }
}

namespace NEE
{
    using System;
    using System.Runtime.InteropServices;
    using System.Runtime.InteropServices.ComTypes;

    public interface INeTimeline
    {
    }

    public interface NeTimeline : INeTimeline
    {
    }

    public interface NeTLParser
    {
        IStream Timeline2XMLStream(NeTimeline timeline);
    }

    public class NeTLParserClass : NeTLParser
    {
        public NeTLParserClass()
        {
            // Even where the real engine is registered, constructing this class throws here,
            // unlike the COM class it imitates. The same holds for the other engine classes below,
            // so their members that throw NotSupportedException cannot be reached.
            throw new COMException("Class not registered", unchecked((int)0x80040154));
        }

        public IStream Timeline2XMLStream(NeTimeline timeline)
        {
            throw new NotSupportedException();
        }
    }
}

namespace NMTTranscoderLib
{
    using System;
    using System.Runtime.InteropServices;
    using System.Runtime.InteropServices.ComTypes;
    using NMCoFoundationLib;

    public enum NMT_PROGRESS_JOBSTATE
    {
        NMT_JOBSTATE_RUNNING = 1,
        NMT_JOBSTATE_FAILURE = 2,
        NMT_JOB_FAILED = NMT_JOBSTATE_FAILURE,
        NMT_JOB_CANCELLED = 3,
        NMT_JOBSTATE_MULTIPLE_ERRORS = 4,
    }

    public enum NMT_ErrorCode
    {
        NMT_ERROR_NONE = 0,
        NMT_Error_Success = NMT_ERROR_NONE,
        NMT_Error_Failed,
        NMT_Error_Aborted,
        NMT_ERROR_SRC_FILE_NOT_FOUND,
        NMT_ERROR_SRC_FILE_NOT_ABS,
        NMT_ERROR_SRC_FILEHANDLE,
        NMT_ERROR_DEST_FILE_NOT_FOUND,
        NMT_ERROR_DEST_FILE_NOT_ABS,
        NMT_ERROR_DEST_FILEHANDLE,
        NMT_ERROR_GET_DECODER,
        NMT_ERROR_DEMUX_INIT,
        NMT_ERROR_GET_PROFILE,
        NMT_ERROR_MAPPING,
        NMT_ERROR_ADD_PIPEFORMAT,
    }

    public enum NMT_OPTION_USEITEM_STATE
    {
        NMT_OPTION_USEITEM_STATEDISABLED = 1,
    }

    public interface INMTranscoderManager
    {
        INMTranscoder CreateTranscoder(string transcoderId);
    }

    public interface INMTranscoder
    {
        INMTranscoderSource GetTranscoderSource();

        INMTranscoderTarget GetTranscoderTarget();

        INMTranscoderOptions GetTranscoderOptions();

        INMTranscoderItemConfigurator GetRootItemConfigurator();

        INMTranscoderProgress GetTranscoderProgress();

        INMCFEventSubscription SubscribeForEvents(INMCFEventQueue eventQueue, INMCFEventContext context);

        void StartTranscoder();

        void CancelTranscoder();
    }

    public interface INMTranscoderProgress
    {
        NMT_PROGRESS_JOBSTATE GetJobState();

        double GetProgress();

        int GetChildProgressCount();

        INMTranscoderProgress GetChildProgress(int index);

        INMTranscoderOptions GetProgressOptions();
    }

    public interface INMTranscoderSource
    {
        object GetSourceConfigurator(string configuratorId);
    }

    public interface INMTranscoderTarget
    {
        object GetTargetConfigurator(string configuratorId);
    }

    public interface INMTranscoderConfiguratorSourceFilesList
    {
        void AddFile(int index, string path);
    }

    public interface INMTranscoderConfiguratorTimeline
    {
        void SetNeeEffectsBasePath(string path);

        int GetTimelineCount();

        void AddTimeline(int index, IStream timeline);
    }

    public interface INMTranscoderConfiguratorFolderPath
    {
        void SetPath(string path);

        string GetPath();
    }

    public interface INMTranscoderItemConfigurator
    {
        int GetChildItemCount();

        string GetChildItemId(int index);

        INMTranscoderItemConfigurator GetChildItemConfigurator(string childItemId);

        INMTranscoderOptions GetItemOptions();

        INMCFConstStringVariantDictionary GetItemMetaInformation();
    }

    public interface INMTranscoderOptions
    {
        int GetOptionCount();

        string GetOptionId(int index);

        object GetOption(string optionId);
    }

    public interface INMTranscoderOptionNeroDigitalExtraProfile
    {
        void SetExtraProfilePath(string path);
    }

    public interface INMTranscoderOptionGenericProfile
    {
        INMTranscoderProfileGeneric Profile { get; set; }
    }

    public interface INMTranscoderOptionSetOutputFileName
    {
        void GetFileName(out string fileName, out bool isAutoComplete);

        void SetFileName(string fileName, bool isAutoComplete);
    }

    public interface INMTranscoderOptionEditMetaData
    {
        INMCFStringVariantDictionary GetMetaData();

        void SetMetaData(INMCFConstStringVariantDictionary metaData);
    }

    public interface INMTranscoderOptionAudioNormalize
    {
        bool Enabled { get; set; }

        void SetNormalizeFactor(double normalizeFactor);
    }

    public interface INMTranscoderOptionAudioAnalysisResult
    {
        double normalizeFactor { get; }
    }

    public interface INMTranscoderOptionUseItem
    {
        void SetUseItem(NMT_OPTION_USEITEM_STATE state);
    }

    public interface INMTranscoderOptionEstimatedOutputSize
    {
        long GetEstimatedOutputSize();
    }

    public interface INMTranscoderProgressOptionErrorReport
    {
        NMT_ErrorCode GetErrorCode();
    }

    public interface INMProfilePropertyContainer
    {
        bool get_IsPropertySupported(string propertyId);

        object get_PropertyValue(string propertyId);

        void set_PropertyValue(string propertyId, object value);
    }

    public interface INMTranscoderProfileGeneric
    {
        INMProfilePropertyContainer PropertyContainer { get; }

        INMProfilePropertyContainer get_VideoPropertyContainer(int index);

        INMProfilePropertyContainer get_AudioPropertyContainer(int index);
    }

    public class NMTranscoderManagerOutProcClass : INMTranscoderManager
    {
        public NMTranscoderManagerOutProcClass()
        {
            throw new COMException("Class not registered", unchecked((int)0x80040154));
        }

        public INMTranscoder CreateTranscoder(string transcoderId)
        {
            throw new NotSupportedException();
        }
    }

    public class NMProfileFactoryGenericClass
    {
        public NMProfileFactoryGenericClass()
        {
            throw new COMException("Class not registered", unchecked((int)0x80040154));
        }

        public INMTranscoderProfileGeneric CreateProfileByType(string profileType)
        {
            throw new NotSupportedException();
        }
    }

    public class NMTNDSystemEnumeratorHelperClass
    {
        public NMTNDSystemEnumeratorHelperClass()
        {
            throw new COMException("Class not registered", unchecked((int)0x80040154));
        }

        public void GetPropertyCount(out int count)
        {
            throw new NotSupportedException();
        }

        public void GetPropertyName(int index, out string name)
        {
            throw new NotSupportedException();
        }

        public void GetPropertyValue(int index, out string value)
        {
            throw new NotSupportedException();
        }
    }
}
