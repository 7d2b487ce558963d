/*
 * Declares the Media Foundation call that creates a sample grabber sink activation object from a
 * media type and callback, alongside two GUID constants.
 */
using System;
using System.Runtime.InteropServices;

namespace RecordKit.Internal.Interop
{
    internal static class MfSampleGrabber
    {
        /// <summary>
        /// Returns an HRESULT; the activate object arrives through ppIActivate.
        /// </summary>
        [DllImport("mf.dll", EntryPoint = "MFCreateSampleGrabberSinkActivate")]
        public static extern int MFCreateSampleGrabberSinkActivate(
            IMFMediaType pIMFMediaType,
            IMFSampleGrabberSinkCallback pIMFSampleGrabberSinkCallback,
            out IMFActivate ppIActivate);

        public static readonly Guid MF_SAMPLEGRABBERSINK_IGNORE_CLOCK = new Guid("0efda2c0-2b69-4e2e-ab8d-46dcbff7d25d");

        public static readonly Guid IID_IMFMediaSink = new Guid("6ef2a660-47c0-4666-b13d-cbb717f2fa2c");
    }
}
