/*
 * Plain holder for the login session's details; nothing here validates or refreshes them. The
 * two-argument constructor sets only SessionID and UserName, leaving ExpiresAt at
 * DateTime.MinValue and UserId at 0.
 */
using System;

namespace ElvaDex.Mobile.Patient.Cores
{
    /// <summary>
    /// Used for saving login details for local authentication
    /// </summary>
    public class SessionManager
    {
        public string SessionID { get; set; }

        public string UserName { get; set; }
        public string RefreshToken { get; set; }
        public string TokenType { get; set; }
        public DateTime ExpiresAt { get; set; }
        public int UserId { get; set; }

        public SessionManager()
        {

        }

        public SessionManager(string sessionID, string username)
        {
            SessionID = sessionID;
            UserName = username;
        }
    }
}
