/*
 * Holds the signed-in user's session values, and ImageDownloader reads TokenType and SessionID
 * from it to build the Authorization header.
 */
using System;

namespace ElvaDex.Mobile.Doctor.Cores
{
    public class SessionManager
    {
        public string SessionID { get; set; }
        public string UserName { get; set; }
        public string RefreshToken { get; set; }
        public string TokenType { get; set; }
        public DateTime ExpiresAt { get; set; }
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
