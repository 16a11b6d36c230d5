/*
 * Checks that RedisServiceClient.set writes through to Redis by reading the key back over a
 * separate StackExchange.Redis connection.
 */
using System;
using RENRENIA.CS.Clients.RedisService;
using StackExchange.Redis;
using Xunit;

namespace RENRENIA.Tests
{
    /// <summary>
    /// Needs a Redis server on localhost:6379, as .ci/run starts it.
    /// </summary>
    public class RedisServiceClientTests
    {
        [Fact]
        public void setStoresTheValueInRedis()
        {
            // A GUID key keeps runs from colliding, and the key is deleted after the check.
            string key = "test:" + Guid.NewGuid();
            Assert.True(new RedisServiceClient("localhost:6379").set(key, "stored"));
            using (ConnectionMultiplexer redis = ConnectionMultiplexer.Connect("localhost:6379"))
            {
                Assert.Equal("stored", (string)redis.GetDatabase().StringGet(key));
                redis.GetDatabase().KeyDelete(key);
            }
        }
    }
}
