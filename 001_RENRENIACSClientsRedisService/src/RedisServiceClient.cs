using StackExchange.Redis;

namespace RENRENIA.CS.Clients.RedisService
{
    public class RedisServiceClient
    {
        private ConnectionMultiplexer redis;

        /// <summary>
        /// Connects once to the Redis server that a StackExchange.Redis configuration string names,
        /// e.g. "localhost:6379".
        /// </summary>
        public RedisServiceClient(string configuration)
        {
            redis = ConnectionMultiplexer.Connect(configuration);
        }

        public bool set(string key, string value)
        {
            // Stores the value under the key and returns Redis's answer: true once stored.
            return redis.GetDatabase().StringSet(key, value);
        }
    }
}
