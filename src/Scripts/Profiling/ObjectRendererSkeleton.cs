namespace BelmeZa
{
    using System;
    using System.IO;
    using log4net.ObjectRenderer;

    /// <summary>
    /// The base of the renderers that log4net uses for the snapshots: renders
    /// only the objects that the subclass accepts.
    /// </summary>
    public abstract class ObjectRendererSkeleton : IObjectRenderer
    {
        #region Methods

        /// <summary>
        /// Renders <paramref name="aObj"/> to <paramref name="aWriter"/> when
        /// <see cref="ValidateRenderedType"/> accepts it.
        /// </summary>
        /// <exception cref="ArgumentException">
        /// The object is not of the type that this renderer renders.
        /// </exception>
        public void RenderObject(RendererMap aRendererMap, Object aObj, TextWriter aWriter)
        {
            if (!ValidateRenderedType(aObj))
            {
                throw new ArgumentException(String.Format("{0} cannot render {1}", GetType(), aObj), "aObj");
            }

            DoRenderObject(aRendererMap, aObj, aWriter);
        }

        /// <summary>
        /// Tells whether or not this renderer renders <paramref name="aObj"/>.
        /// </summary>
        protected abstract Boolean ValidateRenderedType(Object aObj);

        /// <summary>
        /// Renders <paramref name="aObj"/>, which <see cref="ValidateRenderedType"/>
        /// has accepted, to <paramref name="aWriter"/>.
        /// </summary>
        protected abstract void DoRenderObject(RendererMap aRendererMap, Object aObj, TextWriter aWriter);
        #endregion
    }
}
