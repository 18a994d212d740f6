/*
 * Walks every DXGI adapter and each of its outputs, reading each output's current colour space
 * through IDXGIOutput6. The first output in the full-range G2084/P2020 space ends the search with
 * HDR10Plus then HDR. Each adapter and output is disposed as its loop body exits.
 */
using Vortice.DXGI;
using Gardanor.Api;

namespace Gardanor.Play;

/// <summary>
/// Detect support for HDR formats on any attached monitor.
/// </summary>
public static class DeviceCaps {
    public static List<DynamicRange> DynamicRanges() {
        try {
            using IDXGIFactory1 factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
            uint i = 0;
            while (factory.EnumAdapters1(i, out IDXGIAdapter1 adapter).Success)
                using (adapter) {
                    uint j = 0;
                    while (((IDXGIAdapter)adapter).EnumOutputs(j, out IDXGIOutput output).Success)
                        using (output) {
                            using IDXGIOutput6 output6 = ((SharpGen.Runtime.ComObject)output).QueryInterfaceOrNull<IDXGIOutput6>();
                            // Outputs without IDXGIOutput6 give null and are skipped.
                            if (output6 is not null && output6.Description1.ColorSpace == ColorSpaceType.RgbFullG2084NoneP2020) {
                                List<DynamicRange> ranges = [DynamicRange.HDR10Plus, DynamicRange.HDR];
                                return ranges;
                            }
                            ++j;
                        }
                    ++i;
                }
        } catch (Exception e) when (e is SharpGen.Runtime.SharpGenException or DllNotFoundException) { }

        // Reached when no output matched or a DXGI call threw, or there is no DXGI to call.
        return [];
    }
}
