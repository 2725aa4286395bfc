// Stand-in for HybridCLR's RuntimeApi: there is no AOT metadata to supplement on .NET, so loading it
// is a no-op that succeeds.
namespace HybridCLR
{
    public enum HomologousImageMode
    {
        SuperSet = 1,
    }

    public enum LoadImageErrorCode
    {
        OK = 0,
        HOMOLOGOUS_ASSEMBLY_HAS_LOADED = 5,
    }

    public static class RuntimeApi
    {
        public static LoadImageErrorCode LoadMetadataForAOTAssembly(byte[] dllBytes, HomologousImageMode mode)
        {
            return LoadImageErrorCode.OK;
        }
    }
}
