namespace PrineRio.Helpers
{
    public static class TLLIntegrationHelper
    {
        // Supply the licensing library's initialization data here.
        public static byte[] InitChunk = new byte[]
        {
            0x00
        };
    }
}
