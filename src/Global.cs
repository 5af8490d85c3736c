/*
 * Holds the game's fixed settings and shared helpers: logging through Unity's Debug.Log, and text
 * turned into lowercase hex from its UTF-8 bytes, either as is or as an MD5 hash. Consts groups
 * the main server's and action server's loopback addresses, ports and timings, and StandInServers
 * listens on the same values. Both hex helpers end in ConvertBytesToHex.
 */
using UnityEngine;
using System;
using System.Security.Cryptography;
using System.Text;

public static class Global {
    public static class Consts {
        /// <summary>
        /// MainServerCommunications logs a failed action server request only while this is true.
        /// </summary>
        public const bool   DetailedLogs = true;
        public const string Version      = "1.0";

        public static class MainServer {
            public const string IP   = "127.0.0.1";
            public const int    Port = 7779;
        }

        public static class ActionServer {
            public const string IP                                  = "127.0.0.1";
            public const int    PortUDP                             = 7777;
            public const int    PortTCP                             = 7778;
            public const int    NumberOfConnectionAttempts          = 3;
            public const float  GetActionServerInfoDelay            = 1.0f;
            public const float  DelayToRequestAgainActionServerInfo = 1.0f;
            public const float  MaxDelayToSendPing                  = 2.0f;
            public const float  MaxTimeBetweenPings                 = 10.0f;
            public const float  LockCancelDuration                  = 3.0f;
        }
    }

    public static void Log(string strMessage) {
        Debug.Log(strMessage);
    }

    public static void LogExceptionInfo(Exception e, string strWhere) {
        // Writes only the place, the exception's type name and its message, such as
        // "GetActionServerInfo: SocketException: ...", with no stack trace.
        Debug.Log(strWhere + ": " + e.GetType().Name + ": " + e.Message);
    }

    public static class Helper {
        /// <summary>
        /// Hex MD5 of the text's UTF-8 bytes: 32 chars.
        /// </summary>
        public static string GetMd5Sum(string strText) {
            using (MD5 md5 = MD5.Create()) {
                return ConvertBytesToHex(md5.ComputeHash(Encoding.UTF8.GetBytes(strText)));
            }
        }

        /// <summary>
        /// Two hex digits for each UTF-8 byte of the text, so it holds no separator or line break.
        /// </summary>
        public static string ConvertStringToHex(string strText) {
            return ConvertBytesToHex(Encoding.UTF8.GetBytes(strText));
        }

        static string ConvertBytesToHex(byte[] bytes) {
            StringBuilder result = new StringBuilder(bytes.Length * 2);
            foreach (byte b in bytes) {
                // "x2" gives two lowercase digits even below 16, so byte 10 becomes "0a" and the
                // text is always twice the byte count; MD5's 16 bytes give 32 chars.
                result.Append(b.ToString("x2"));
            }
            return result.ToString();
        }
    }
}
