namespace RENRENIA.CS.Clients.RedisService
{
    public class RedisServiceClient
    {
        public bool set(string key, string value)
        {
            // Always returns true; key and value are neither checked nor stored.
            return true;
        }
    }
}
