// Stands in for the MEF composition helper of Elnolin.Sdk (a real, initially empty CompositionContainer)
// and for the timeline provider interface that the library looks up in it.

namespace Elnolin.Sdk
{
    using System.ComponentModel.Composition.Hosting;

    public sealed class CompositionHelper
    {
        private CompositionHelper()
        {
            this.Container = new CompositionContainer(CompositionOptions.IsThreadSafe);
        }

        public static CompositionHelper Default { get; } = new CompositionHelper();

        public CompositionContainer Container { get; }
    }
}

namespace Elnolin.Sdk.Interfaces
{
    using System;

    public interface INeTimelineProvider
    {
        NEE.INeTimeline CreateTimelineForSlideshowEntity(Uri uri, int height, int width, double frameRate);
    }
}
