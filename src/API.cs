/*
 * Declares the public enums and event classes of the client API, along with the P/Invoke layer
 * beneath them. Every native call goes through NativeMethods, which imports stdcall functions from
 * one DLL and converts strings between NUL-terminated UTF-8 and .NET strings. Each event subclass
 * takes a native event pointer and reads all of its fields in its constructor through the matching
 * accessor imports. It keeps only managed copies and never stores the pointer. Each subclass's
 * DetailedDescription supplies the text that the base class's ToString appends.
 */
using System;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;

namespace FaldonClientAPI
{
    /*
     * This wraps the low-level Faldon client DLL in C#.
     */

    #region Enums

    public enum FaldonChatType : int { Yell = 'Y', Broadcast = 'B', Whisper = 'W', Tell = 'T', Guild = 'G', Ally = 'A', Say = 'S' };

    /// <summary>
    /// Values are taken directly from fc_event_type. Numbering starts at 1, so Connect is 1,
    /// Disconnect 2, Chat 3 and Player 4. Disconnect has no event subclass of its own.
    /// </summary>
    public enum FaldonEventType : int
    {
        Connect = 1, Disconnect, Chat, Player
    };

    /// <summary>
    /// Returned by fc_event_player_type: Enter is 1 and Leave is 2.
    /// </summary>
    public enum FaldonPlayerEventType : int { Enter = 1, Leave };

    /// <summary>
    /// Bits combine, so a citizen who is also a gamemaster reports 0x09. Self, 0x100, sits apart
    /// from the rank bits.
    /// </summary>
    [Flags]
    public enum FaldonPlayerFlags : int
    {
        None = 0, Citizen = 0x01, Gamemaster = 0x08, Moderator = 0x10, Self = 0x100
    };

    #endregion

    namespace Events
    {
        /*
         * These are the event types that can come in. Use them by
         * checking the event's EventType enum, and then the Connect/Chat/Player
         * property of the event will be filled out for you, like
         * 'if (e.EventType == FaldonEventType.Chat) {  e.Chat.[...]  }'.
         */

        public class FaldonConnectEvent : FaldonEvent
        {
            internal unsafe FaldonConnectEvent(NativeMethods.fc_event* fe) : base(fe)
            {
                // Only whether the error code is nonzero is kept; the code value itself is
                // dropped.
                Failed = NativeMethods.fc_event_connect_error(fe) != 0;
            }

            internal override string DetailedDescription
            {
                get { return Failed ? "connection failed" : "connected"; }
            }
            
            public bool Failed { get; private set; }
        };

        public class FaldonChatEvent : FaldonEvent
        {
            internal unsafe FaldonChatEvent(NativeMethods.fc_event* fe)  : base(fe)
            {
                ChatType = NativeMethods.fc_event_chat_type(fe);
                // DecodeUtf8 gives null for a null native pointer, so Message and Sender can be
                // null.
                Message = NativeMethods.DecodeUtf8(NativeMethods.fc_event_chat_message(fe));
                Sender = NativeMethods.DecodeUtf8(NativeMethods.fc_event_chat_sender(fe));
                SenderFlags = NativeMethods.fc_event_chat_sender_flags(fe);
            }

            internal override string DetailedDescription
            {
                // Because of [Flags], SenderFlags prints as comma-joined names, e.g. "Say from 'x'
                // (flags Citizen, Self): 'hi'".
                get { return string.Format("{0} from '{1}' (flags {2}): '{3}'", ChatType, Sender, SenderFlags, Message); }
            }
            
            public FaldonChatType ChatType { get; private set; }
            public string Message { get; private set; }
            public string Sender { get; private set; }
            public FaldonPlayerFlags SenderFlags { get; private set; }
            /// <summary>
            /// Tests the FaldonPlayerFlags.Self bit alone, so the result is true whatever other flags
            /// are set.
            /// </summary>
            public bool SenderIsSelf { get { return 0 != (FaldonPlayerFlags.Self & SenderFlags); } }

        };

        public class FaldonPlayerEvent : FaldonEvent
        {
            internal unsafe FaldonPlayerEvent(NativeMethods.fc_event* fe) : base(fe)
            {
                PlayerEventType = NativeMethods.fc_event_player_type(fe);
                Name = NativeMethods.DecodeUtf8(NativeMethods.fc_event_player_name(fe));
                NameFlags = NativeMethods.fc_event_player_name_flags(fe);
            }

            internal override string DetailedDescription
            {
                get { return string.Format("{0} from '{1}' (flags {2})", PlayerEventType, Name, NameFlags); }
            }
            
            public FaldonPlayerEventType PlayerEventType { get; private set; }
            public string Name { get; private set; }
            public FaldonPlayerFlags NameFlags { get; private set; }
            /// <summary>
            /// For a player type other than Enter or Leave, both DidEnterGame and DidLeaveGame are
            /// false.
            /// </summary>
            public bool DidEnterGame { get { return PlayerEventType == FaldonPlayerEventType.Enter; } }
            public bool DidLeaveGame { get { return PlayerEventType == FaldonPlayerEventType.Leave; } }
        };
    }

    #region Native methods

    internal static class NativeMethods
    {
        /// <summary>
        /// Every import names this DLL. If the DLL is absent, the first call throws
        /// DllNotFoundException, which the FaldonClient constructor catches.
        /// </summary>
        const string Library = "FaldonAPI.dll";

        #region Structures
        // These are placeholders only
        [StructLayout(LayoutKind.Sequential)]
        public unsafe struct fc { };

        /// <summary>
        /// Empty struct used only as a pointer target; managed code never dereferences it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public unsafe struct fc_event { };
        #endregion

        #region Constants
        /// <summary>
        /// Passed to fc_init when a client is created.
        /// </summary>
        public const int FC_VERSION = 1;
        #endregion

        #region Faldon client methods
        /// <summary>
        /// ExactSpelling stops the runtime from searching for A/W-suffixed entry points, and
        /// StdCall must match the DLL's exports.
        /// </summary>
        [DllImport(Library, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        public static extern unsafe int fc_init(ref fc* f, int version) ;

        [DllImport(Library, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        public static extern unsafe void fc_uninit(ref fc* f) ;

        [DllImportAttribute(Library, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        public static extern unsafe int fc_request_connect(fc* f);

        [DllImport(Library, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        public static extern unsafe int fc_connect(fc* f);

        /// <summary>
        /// Returns zero when an event was written to fe; FaldonClient treats any other value as "no
        /// event".
        /// </summary>
        [DllImportAttribute(Library, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        public static extern unsafe int fc_event_get(fc* f, int timeout, out fc_event* fe);

        [DllImport(Library, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        public static extern unsafe FaldonEventType fc_event_type(fc_event* fe);

        [DllImport(Library, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        public static extern unsafe int fc_event_connect_error(fc_event* fe);

        [DllImport(Library, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        public static extern unsafe FaldonChatType fc_event_chat_type(fc_event* fe);

        [DllImport(Library, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        public static extern unsafe IntPtr fc_event_chat_message(fc_event* fe);

        [DllImport(Library, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        public static extern unsafe IntPtr fc_event_chat_sender(fc_event* fe);

        [DllImport(Library, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        public static extern unsafe FaldonPlayerFlags fc_event_chat_sender_flags(fc_event* fe);

        [DllImport(Library, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        public static extern unsafe FaldonPlayerEventType fc_event_player_type(fc_event* fe);

        [DllImport(Library, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]        
        public static extern unsafe IntPtr fc_event_player_name(fc_event* fe);

        [DllImport(Library, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        public static extern unsafe FaldonPlayerFlags fc_event_player_name_flags(fc_event* fe);

        /// <summary>
        /// The message array comes from EncodeUtf8, so it ends with a zero byte, the same
        /// NUL-terminated form DecodeUtf8 reads.
        /// </summary>
        [DllImport(Library, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        public static extern unsafe int fc_send_chat(fc* f, FaldonChatType type, byte[] message);

        [DllImport(Library, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        public static extern unsafe int fc_send_chat_tell(fc* f, byte[] recipient, byte[] message);

        #endregion

        #region Convenience methods
        /// <summary>
        /// Converts a native NUL-terminated UTF-8 string into a managed string by measuring it,
        /// copying the bytes into a managed array, then decoding. A null pointer yields null rather
        /// than an exception.
        /// </summary>
        public static unsafe string DecodeUtf8(IntPtr p)
        {
            if (p == IntPtr.Zero)
                return null;

            // Find length to copy back/decode

            byte* q = (byte*)p;
            // Counts bytes up to the first zero. For bytes 'h','i',0 the count is 2 and the result
            // is "hi"; a lone zero byte gives an empty string.
            int len = 0;
            while (q[len] != 0)  len++;

            // Copy back and decode

            var buf = new byte[len];
            Marshal.Copy(p, buf, 0, len);
            return Encoding.UTF8.GetString(buf);
        }

        public static byte[] EncodeUtf8(string str)
        {
            if (str == null)  throw new ArgumentNullException();
            // Appends a NUL before encoding, so "hi" becomes three bytes with the last one zero.
            return Encoding.UTF8.GetBytes(str + '\x00');
        }
        #endregion
    }

    #endregion
}
