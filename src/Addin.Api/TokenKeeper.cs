/*
 * Issues random tokens with a UTC expiry and keeps them in a thread-safe map; Check accepts a
 * token only while it is stored and unexpired, removing it once it is found expired, and
 * TryRefresh trades a stored token for a new one from Issue.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace Addin.Api
{
    public class TokenKeeper
    {
        private readonly ConcurrentDictionary<string, DateTime> _tokens = new ConcurrentDictionary<string, DateTime>();

        /// <summary>
        /// Read when a token is issued, so a change affects only tokens issued afterwards.
        /// </summary>
        public TimeSpan TokenLifespan { get; set; } = TimeSpan.FromHours(2);

        public bool Check(string token)
        {
            if (_tokens.TryGetValue(token, out var expires))
            {
                if (expires < DateTime.UtcNow)
                {
                    _tokens.TryRemove(token, out _);
                    return false;
                }

                return true;
            }
            else
            {
                return false;
            }
        }

        public KeyValuePair<string, DateTime>? TryRefresh(string oldToken)
        {
            // Expiry is not checked here, so a stored token past its expiry can still be
            // refreshed; an unknown token gives null.
            if (_tokens.TryRemove(oldToken, out var _))
            {
                return Issue();
            }

            return null;
        }

        public KeyValuePair<string, DateTime> Issue()
        {
            var token = GenerateToken();
            var expires = DateTime.UtcNow.Add(TokenLifespan);
            _tokens[token] = expires;

            return new KeyValuePair<string, DateTime>(token, expires);
        }

        private static string GenerateToken()
        {
            var bytes = new byte[16];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(bytes);
            }

            // The 16 random bytes become 32 lowercase hex characters; for example, bytes 0A FF
            // give "0aff".
            return BitConverter.ToString(bytes).Replace("-", string.Empty).ToLowerInvariant();
        }
    }
}
