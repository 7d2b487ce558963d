using System.Runtime.InteropServices;

namespace RecordKit.Internal.Interop;

/// <summary>
/// d3d11.dll exports and the d3d11.h / dxgiformat.h values the screen capture uses.
/// </summary>
internal static class Direct3D11Interop
{
    public const uint D3D11_SDK_VERSION = 7;

    public const uint DXGI_FORMAT_B8G8R8A8_UNORM = 87;
    public const uint DXGI_FORMAT_NV12 = 103;

    public const uint D3D11_USAGE_DEFAULT = 0;
    public const uint D3D11_USAGE_STAGING = 3;

    public const uint D3D11_BIND_SHADER_RESOURCE = 0x8;
    public const uint D3D11_BIND_RENDER_TARGET = 0x20;

    public const uint D3D11_CPU_ACCESS_READ = 0x20000;

    public const uint D3D11_MAP_READ = 1;

    public const uint D3D11_VIDEO_FRAME_FORMAT_PROGRESSIVE = 0;
    public const uint D3D11_VIDEO_USAGE_PLAYBACK_NORMAL = 0;
    public const uint D3D11_VPIV_DIMENSION_TEXTURE2D = 1;
    public const uint D3D11_VPOV_DIMENSION_TEXTURE2D = 1;

    [DllImport("d3d11.dll", ExactSpelling = true, PreserveSig = true)]
    public static extern int D3D11CreateDevice(
        nint pAdapter,
        D3D_DRIVER_TYPE driverType,
        nint software,
        D3D11_CREATE_DEVICE_FLAG flags,
        nint pFeatureLevels,
        uint featureLevels,
        uint sdkVersion,
        out nint ppDevice,
        out int pFeatureLevel,
        out nint ppImmediateContext);

    // windows.graphics.directx.direct3d11.interop.h: returns an IInspectable* for IDirect3DDevice.
    [DllImport("d3d11.dll", ExactSpelling = true, PreserveSig = true)]
    public static extern int CreateDirect3D11DeviceFromDXGIDevice(nint dxgiDevice, out nint graphicsDevice);
}

internal struct D3D11_TEXTURE2D_DESC
{
    public uint Width;
    public uint Height;
    public uint MipLevels;
    public uint ArraySize;
    public uint Format;
    public DXGI_SAMPLE_DESC SampleDesc;
    public uint Usage;
    public uint BindFlags;
    public uint CPUAccessFlags;
    public uint MiscFlags;
}

internal struct DXGI_RATIONAL
{
    public uint Numerator;
    public uint Denominator;
}

internal struct D3D11_VIDEO_PROCESSOR_CONTENT_DESC
{
    public uint InputFrameFormat;
    public DXGI_RATIONAL InputFrameRate;
    public uint InputWidth;
    public uint InputHeight;
    public DXGI_RATIONAL OutputFrameRate;
    public uint OutputWidth;
    public uint OutputHeight;
    public uint Usage;
}

internal struct D3D11_VIDEO_PROCESSOR_STREAM
{
    public int Enable;
    public uint OutputIndex;
    public uint InputFrameOrField;
    public uint PastFrames;
    public uint FutureFrames;
    public nint ppPastSurfaces;
    public nint pInputSurface;
    public nint ppFutureSurfaces;
    public nint ppPastSurfacesRight;
    public nint pInputSurfaceRight;
    public nint ppFutureSurfacesRight;
}

/// <summary>
/// The bit fields of the SDK struct packed in one UINT: Usage (bit 0), RGB_Range (bit 1),
/// YCbCr_Matrix (bit 2, 1 = BT.709), YCbCr_xvYCC (bit 3), Nominal_Range (bits 4-5, 1 = 16-235).
/// </summary>
internal struct D3D11_VIDEO_PROCESSOR_COLOR_SPACE
{
    public uint Bits;
}

/// <summary>The RGBA arm of the D3D11_VIDEO_COLOR union (the YCbCrA arm has the same layout).</summary>
internal struct D3D11_VIDEO_COLOR
{
    public float R;
    public float G;
    public float B;
    public float A;
}

[ComImport]
[Guid("db6f6ddb-ac77-4e88-8253-819df9bbf140")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface ID3D11Device
{
    void CreateBuffer(nint pDesc, nint pInitialData, out nint ppBuffer);

    void CreateTexture1D(nint pDesc, nint pInitialData, out nint ppTexture1D);

    void CreateTexture2D(ref D3D11_TEXTURE2D_DESC pDesc, nint pInitialData, out nint ppTexture2D);
}

[ComImport]
[Guid("c0bfa96c-e089-44fb-8eaf-26f8796190da")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface ID3D11DeviceContext
{
    // ID3D11DeviceChild
    [PreserveSig] void GetDevice(out nint ppDevice);
    [PreserveSig] int GetPrivateData(ref Guid guid, ref uint pDataSize, nint pData);
    [PreserveSig] int SetPrivateData(ref Guid guid, uint dataSize, nint pData);
    [PreserveSig] int SetPrivateDataInterface(ref Guid guid, nint pData);

    // ID3D11DeviceContext
    [PreserveSig] void VSSetConstantBuffers(uint startSlot, uint numBuffers, nint ppConstantBuffers);
    [PreserveSig] void PSSetShaderResources(uint startSlot, uint numViews, nint ppShaderResourceViews);
    [PreserveSig] void PSSetShader(nint pPixelShader, nint ppClassInstances, uint numClassInstances);
    [PreserveSig] void PSSetSamplers(uint startSlot, uint numSamplers, nint ppSamplers);
    [PreserveSig] void VSSetShader(nint pVertexShader, nint ppClassInstances, uint numClassInstances);
    [PreserveSig] void DrawIndexed(uint indexCount, uint startIndexLocation, int baseVertexLocation);
    [PreserveSig] void Draw(uint vertexCount, uint startVertexLocation);
    [PreserveSig] int Map(nint pResource, uint subresource, uint mapType, uint mapFlags, out D3D11_MAPPED_SUBRESOURCE pMappedResource);
    [PreserveSig] void Unmap(nint pResource, uint subresource);
    [PreserveSig] void PSSetConstantBuffers(uint startSlot, uint numBuffers, nint ppConstantBuffers);
    [PreserveSig] void IASetInputLayout(nint pInputLayout);
    [PreserveSig] void IASetVertexBuffers(uint startSlot, uint numBuffers, nint ppVertexBuffers, nint pStrides, nint pOffsets);
    [PreserveSig] void IASetIndexBuffer(nint pIndexBuffer, uint format, uint offset);
    [PreserveSig] void DrawIndexedInstanced(uint indexCountPerInstance, uint instanceCount, uint startIndexLocation, int baseVertexLocation, uint startInstanceLocation);
    [PreserveSig] void DrawInstanced(uint vertexCountPerInstance, uint instanceCount, uint startVertexLocation, uint startInstanceLocation);
    [PreserveSig] void GSSetConstantBuffers(uint startSlot, uint numBuffers, nint ppConstantBuffers);
    [PreserveSig] void GSSetShader(nint pShader, nint ppClassInstances, uint numClassInstances);
    [PreserveSig] void IASetPrimitiveTopology(uint topology);
    [PreserveSig] void VSSetShaderResources(uint startSlot, uint numViews, nint ppShaderResourceViews);
    [PreserveSig] void VSSetSamplers(uint startSlot, uint numSamplers, nint ppSamplers);
    [PreserveSig] void Begin(nint pAsync);
    [PreserveSig] void End(nint pAsync);
    [PreserveSig] int GetData(nint pAsync, nint pData, uint dataSize, uint getDataFlags);
    [PreserveSig] void SetPredication(nint pPredicate, int predicateValue);
    [PreserveSig] void GSSetShaderResources(uint startSlot, uint numViews, nint ppShaderResourceViews);
    [PreserveSig] void GSSetSamplers(uint startSlot, uint numSamplers, nint ppSamplers);
    [PreserveSig] void OMSetRenderTargets(uint numViews, nint ppRenderTargetViews, nint pDepthStencilView);
    [PreserveSig] void OMSetRenderTargetsAndUnorderedAccessViews(uint numRTVs, nint ppRenderTargetViews, nint pDepthStencilView, uint uavStartSlot, uint numUAVs, nint ppUnorderedAccessViews, nint pUAVInitialCounts);
    [PreserveSig] void OMSetBlendState(nint pBlendState, nint blendFactor, uint sampleMask);
    [PreserveSig] void OMSetDepthStencilState(nint pDepthStencilState, uint stencilRef);
    [PreserveSig] void SOSetTargets(uint numBuffers, nint ppSOTargets, nint pOffsets);
    [PreserveSig] void DrawAuto();
    [PreserveSig] void DrawIndexedInstancedIndirect(nint pBufferForArgs, uint alignedByteOffsetForArgs);
    [PreserveSig] void DrawInstancedIndirect(nint pBufferForArgs, uint alignedByteOffsetForArgs);
    [PreserveSig] void Dispatch(uint threadGroupCountX, uint threadGroupCountY, uint threadGroupCountZ);
    [PreserveSig] void DispatchIndirect(nint pBufferForArgs, uint alignedByteOffsetForArgs);
    [PreserveSig] void RSSetState(nint pRasterizerState);
    [PreserveSig] void RSSetViewports(uint numViewports, nint pViewports);
    [PreserveSig] void RSSetScissorRects(uint numRects, nint pRects);
    [PreserveSig] void CopySubresourceRegion(nint pDstResource, uint dstSubresource, uint dstX, uint dstY, uint dstZ, nint pSrcResource, uint srcSubresource, ref D3D11_BOX pSrcBox);
    [PreserveSig] void CopyResource(nint pDstResource, nint pSrcResource);
}

[ComImport]
[Guid("6f15aaf2-d208-4e89-9ab4-489535d34f9c")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface ID3D11Texture2D
{
    // ID3D11DeviceChild
    [PreserveSig] void GetDevice(out nint ppDevice);
    [PreserveSig] int GetPrivateData(ref Guid guid, ref uint pDataSize, nint pData);
    [PreserveSig] int SetPrivateData(ref Guid guid, uint dataSize, nint pData);
    [PreserveSig] int SetPrivateDataInterface(ref Guid guid, nint pData);

    // ID3D11Resource
    [PreserveSig] void GetType(out uint pResourceDimension);
    [PreserveSig] void SetEvictionPriority(uint evictionPriority);
    [PreserveSig] uint GetEvictionPriority();

    // ID3D11Texture2D
    [PreserveSig] void GetDesc(out D3D11_TEXTURE2D_DESC pDesc);
}

[ComImport]
[Guid("9B7E4E00-342C-4106-A19F-4F2704F689F0")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface ID3D10Multithread
{
    [PreserveSig] void Enter();
    [PreserveSig] void Leave();
    [PreserveSig] int SetMultithreadProtected(int bMTProtect);
}

[ComImport]
[Guid("10ec4d5b-975a-4689-b9e4-d0aac30fe333")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface ID3D11VideoDevice
{
    void CreateVideoDecoder(nint pVideoDesc, nint pConfig, out nint ppDecoder);

    void CreateVideoProcessor(ID3D11VideoProcessorEnumerator pEnum, uint rateConversionIndex, out ID3D11VideoProcessor ppVideoProcessor);

    void CreateAuthenticatedChannel(uint channelType, out nint ppAuthenticatedChannel);

    void CreateCryptoSession(ref Guid pCryptoType, nint pDecoderProfile, ref Guid pKeyExchangeType, out nint ppCryptoSession);

    void CreateVideoDecoderOutputView(nint pResource, nint pDesc, out nint ppVDOVView);

    void CreateVideoProcessorInputView(nint pResource, ID3D11VideoProcessorEnumerator pEnum, ref D3D11_VIDEO_PROCESSOR_INPUT_VIEW_DESC pDesc, out nint ppVPIView);

    void CreateVideoProcessorOutputView(nint pResource, ID3D11VideoProcessorEnumerator pEnum, ref D3D11_VIDEO_PROCESSOR_OUTPUT_VIEW_DESC pDesc, out nint ppVPOView);

    void CreateVideoProcessorEnumerator(ref D3D11_VIDEO_PROCESSOR_CONTENT_DESC pDesc, out ID3D11VideoProcessorEnumerator ppEnum);
}

[ComImport]
[Guid("61F21C45-3C0E-4a74-9CEA-67100D9AD5E4")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface ID3D11VideoContext
{
    // ID3D11DeviceChild
    [PreserveSig] void GetDevice(out nint ppDevice);
    [PreserveSig] int GetPrivateData(ref Guid guid, ref uint pDataSize, nint pData);
    [PreserveSig] int SetPrivateData(ref Guid guid, uint dataSize, nint pData);
    [PreserveSig] int SetPrivateDataInterface(ref Guid guid, nint pData);

    // ID3D11VideoContext
    [PreserveSig] int GetDecoderBuffer(nint pDecoder, uint type, out uint pBufferSize, out nint ppBuffer);
    [PreserveSig] int ReleaseDecoderBuffer(nint pDecoder, uint type);
    [PreserveSig] int DecoderBeginFrame(nint pDecoder, nint pView, uint contentKeySize, nint pContentKey);
    [PreserveSig] int DecoderEndFrame(nint pDecoder);
    [PreserveSig] int SubmitDecoderBuffers(nint pDecoder, uint numBuffers, nint pBufferDesc);
    [PreserveSig] int DecoderExtension(nint pDecoder, nint pExtensionData);
    [PreserveSig] void VideoProcessorSetOutputTargetRect(ID3D11VideoProcessor pVideoProcessor, int enable, ref RECT pRect);
    [PreserveSig] void VideoProcessorSetOutputBackgroundColor(ID3D11VideoProcessor pVideoProcessor, int yCbCr, ref D3D11_VIDEO_COLOR pColor);
    [PreserveSig] void VideoProcessorSetOutputColorSpace(ID3D11VideoProcessor pVideoProcessor, ref D3D11_VIDEO_PROCESSOR_COLOR_SPACE pColorSpace);
    [PreserveSig] void VideoProcessorSetOutputAlphaFillMode(ID3D11VideoProcessor pVideoProcessor, uint alphaFillMode, uint streamIndex);
    [PreserveSig] void VideoProcessorSetOutputConstriction(ID3D11VideoProcessor pVideoProcessor, int enable, long size);
    [PreserveSig] void VideoProcessorSetOutputStereoMode(ID3D11VideoProcessor pVideoProcessor, int enable);
    [PreserveSig] int VideoProcessorSetOutputExtension(ID3D11VideoProcessor pVideoProcessor, ref Guid pExtensionGuid, uint dataSize, nint pData);
    [PreserveSig] void VideoProcessorGetOutputTargetRect(ID3D11VideoProcessor pVideoProcessor, out int enabled, out RECT pRect);
    [PreserveSig] void VideoProcessorGetOutputBackgroundColor(ID3D11VideoProcessor pVideoProcessor, out int pYCbCr, out D3D11_VIDEO_COLOR pColor);
    [PreserveSig] void VideoProcessorGetOutputColorSpace(ID3D11VideoProcessor pVideoProcessor, out D3D11_VIDEO_PROCESSOR_COLOR_SPACE pColorSpace);
    [PreserveSig] void VideoProcessorGetOutputAlphaFillMode(ID3D11VideoProcessor pVideoProcessor, out uint pAlphaFillMode, out uint pStreamIndex);
    [PreserveSig] void VideoProcessorGetOutputConstriction(ID3D11VideoProcessor pVideoProcessor, out int pEnabled, out long pSize);
    [PreserveSig] void VideoProcessorGetOutputStereoMode(ID3D11VideoProcessor pVideoProcessor, out int pEnabled);
    [PreserveSig] int VideoProcessorGetOutputExtension(ID3D11VideoProcessor pVideoProcessor, ref Guid pExtensionGuid, uint dataSize, nint pData);
    [PreserveSig] void VideoProcessorSetStreamFrameFormat(ID3D11VideoProcessor pVideoProcessor, uint streamIndex, uint frameFormat);
    [PreserveSig] void VideoProcessorSetStreamColorSpace(ID3D11VideoProcessor pVideoProcessor, uint streamIndex, ref D3D11_VIDEO_PROCESSOR_COLOR_SPACE pColorSpace);
    [PreserveSig] void VideoProcessorSetStreamOutputRate(ID3D11VideoProcessor pVideoProcessor, uint streamIndex, uint outputRate, int repeatFrame, nint pCustomRate);
    [PreserveSig] void VideoProcessorSetStreamSourceRect(ID3D11VideoProcessor pVideoProcessor, uint streamIndex, int enable, ref RECT pRect);
    [PreserveSig] void VideoProcessorSetStreamDestRect(ID3D11VideoProcessor pVideoProcessor, uint streamIndex, int enable, ref RECT pRect);
    [PreserveSig] void VideoProcessorSetStreamAlpha(ID3D11VideoProcessor pVideoProcessor, uint streamIndex, int enable, float alpha);
    [PreserveSig] void VideoProcessorSetStreamPalette(ID3D11VideoProcessor pVideoProcessor, uint streamIndex, uint count, nint pEntries);
    [PreserveSig] void VideoProcessorSetStreamPixelAspectRatio(ID3D11VideoProcessor pVideoProcessor, uint streamIndex, int enable, nint pSourceAspectRatio, nint pDestinationAspectRatio);
    [PreserveSig] void VideoProcessorSetStreamLumaKey(ID3D11VideoProcessor pVideoProcessor, uint streamIndex, int enable, float lower, float upper);
    [PreserveSig] void VideoProcessorSetStreamStereoFormat(ID3D11VideoProcessor pVideoProcessor, uint streamIndex, int enable, uint format, int leftViewFrame0, int baseViewFrame0, uint flipMode, int monoOffset);
    [PreserveSig] void VideoProcessorSetStreamAutoProcessingMode(ID3D11VideoProcessor pVideoProcessor, uint streamIndex, int enable);
    [PreserveSig] void VideoProcessorSetStreamFilter(ID3D11VideoProcessor pVideoProcessor, uint streamIndex, uint filter, int enable, int level);
    [PreserveSig] int VideoProcessorSetStreamExtension(ID3D11VideoProcessor pVideoProcessor, uint streamIndex, ref Guid pExtensionGuid, uint dataSize, nint pData);
    [PreserveSig] void VideoProcessorGetStreamFrameFormat(ID3D11VideoProcessor pVideoProcessor, uint streamIndex, out uint pFrameFormat);
    [PreserveSig] void VideoProcessorGetStreamColorSpace(ID3D11VideoProcessor pVideoProcessor, uint streamIndex, out D3D11_VIDEO_PROCESSOR_COLOR_SPACE pColorSpace);
    [PreserveSig] void VideoProcessorGetStreamOutputRate(ID3D11VideoProcessor pVideoProcessor, uint streamIndex, out uint pOutputRate, out int pRepeatFrame, out DXGI_RATIONAL pCustomRate);
    [PreserveSig] void VideoProcessorGetStreamSourceRect(ID3D11VideoProcessor pVideoProcessor, uint streamIndex, out int pEnabled, out RECT pRect);
    [PreserveSig] void VideoProcessorGetStreamDestRect(ID3D11VideoProcessor pVideoProcessor, uint streamIndex, out int pEnabled, out RECT pRect);
    [PreserveSig] void VideoProcessorGetStreamAlpha(ID3D11VideoProcessor pVideoProcessor, uint streamIndex, out int pEnabled, out float pAlpha);
    [PreserveSig] void VideoProcessorGetStreamPalette(ID3D11VideoProcessor pVideoProcessor, uint streamIndex, uint count, nint pEntries);
    [PreserveSig] void VideoProcessorGetStreamPixelAspectRatio(ID3D11VideoProcessor pVideoProcessor, uint streamIndex, out int pEnabled, out DXGI_RATIONAL pSourceAspectRatio, out DXGI_RATIONAL pDestinationAspectRatio);
    [PreserveSig] void VideoProcessorGetStreamLumaKey(ID3D11VideoProcessor pVideoProcessor, uint streamIndex, out int pEnabled, out float pLower, out float pUpper);
    [PreserveSig] void VideoProcessorGetStreamStereoFormat(ID3D11VideoProcessor pVideoProcessor, uint streamIndex, out int pEnable, out uint pFormat, out int pLeftViewFrame0, out int pBaseViewFrame0, out uint pFlipMode, out int monoOffset);
    [PreserveSig] void VideoProcessorGetStreamAutoProcessingMode(ID3D11VideoProcessor pVideoProcessor, uint streamIndex, out int pEnabled);
    [PreserveSig] void VideoProcessorGetStreamFilter(ID3D11VideoProcessor pVideoProcessor, uint streamIndex, uint filter, out int pEnabled, out int pLevel);
    [PreserveSig] int VideoProcessorGetStreamExtension(ID3D11VideoProcessor pVideoProcessor, uint streamIndex, ref Guid pExtensionGuid, uint dataSize, nint pData);
    [PreserveSig] int VideoProcessorBlt(ID3D11VideoProcessor pVideoProcessor, nint pView, uint outputFrame, uint streamCount, ref D3D11_VIDEO_PROCESSOR_STREAM pStreams);
}

/// <summary>No method is called; it is created by ID3D11VideoDevice and passed back to it.</summary>
[ComImport]
[Guid("31627037-53AB-4200-9061-05FAA9AB45F9")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface ID3D11VideoProcessorEnumerator
{
}

/// <summary>No method is called; it is created by ID3D11VideoDevice and passed to ID3D11VideoContext.</summary>
[ComImport]
[Guid("1D7B0652-185F-41c6-85CE-0C5BE3D4AE6C")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface ID3D11VideoProcessor
{
}
