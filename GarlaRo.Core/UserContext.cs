/*
 * Keeps one shared, mutable set of session values (Zuid, two tokens, an admin flag and per-key
 * success and failure counts) that any caller can read or replace through Instance.
 */
using System.Collections.Generic;
using GarlaRo.Auth;

namespace GarlaRo.Core
{
    public class UserContext
    {
        private UserContext() { }

        private static readonly UserContext instance;

        static UserContext() { instance = new UserContext(); }

        public static UserContext Instance { get { return instance; } }

        public long Zuid { get; set; }

        public OAuth2Token OAuth2Token { get; set; }

        public AuthToken AuthToken { get; set; }

        public bool IsAdmin { get; set; }

        /// <summary>
        /// Starts null, so a caller must assign a dictionary before adding or reading entries.
        /// </summary>
        public Dictionary<string, FolderStat> FolderStats { get; set; }

        public class FolderStat
        {
            public int SuccessCount { get; set; }

            public int FailureCount { get; set; }
        }
    }
}
