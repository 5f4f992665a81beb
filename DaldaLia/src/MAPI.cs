/*
 * Builds a Simple MAPI message from the recipients and attachment paths collected beforehand,
 * copies them into unmanaged arrays and passes the message to MAPISendMail, which opens the mail
 * program's compose window. AddRecipientTo and AddAttachment must be called before SendMailPopup.
 * Nothing clears the lists, so a second call includes the same entries again. The native buffers
 * exist only for the duration of the call and are released in its finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using log4net;

namespace DaldaLia
{
    /// <summary>
    /// Opens a new message in the user's mail program through Simple MAPI (mapi32.dll), with the
    /// recipients and attachments added first. The user sends it from there.
    /// </summary>
    public class MAPI
    {
        protected static readonly ILog log = LogManager.GetLogger(typeof(MAPI));

        /// <summary>
        /// MAPI_DIALOG makes MAPISendMail show the message for editing instead of sending it
        /// directly; MAPI_LOGON_UI lets it show a logon prompt when no session exists yet.
        /// </summary>
        private const int MAPI_DIALOG = 0x00000008;
        private const int MAPI_LOGON_UI = 0x00000001;
        private const int MAPI_TO = 1;

        private readonly List<string> attachments = new List<string>();
        private readonly List<string> recipientsTo = new List<string>();

        public void AddAttachment(string fileName)
        {
            attachments.Add(fileName);
        }

        public void AddRecipientTo(string address)
        {
            recipientsTo.Add(address);
        }

        /// <summary>
        /// Shows the mail program's new-message window and returns the MAPI result, 0 on success.
        /// </summary>
        public int SendMailPopup(string subject, string body)
        {
            log.Debug(Helper.GetCurrentMethod() + " start");
            var message = new MapiMessage { subject = subject, noteText = body };
            int recipientSize = Marshal.SizeOf(typeof(MapiRecipDesc));
            int fileSize = Marshal.SizeOf(typeof(MapiFileDesc));
            // At least one element is allocated so the pointer is valid even when a list is empty;
            // in that case the message carries IntPtr.Zero instead, as set below.
            IntPtr recipients = Marshal.AllocHGlobal(recipientSize * Math.Max(1, recipientsTo.Count));
            IntPtr files = Marshal.AllocHGlobal(fileSize * Math.Max(1, attachments.Count));
            try
            {
                for(int i = 0; i < recipientsTo.Count; i++)
                {
                    // The address gets the SMTP: prefix so the mail program treats it as an
                    // Internet address instead of resolving the display name.
                    var recipient = new MapiRecipDesc { recipClass = MAPI_TO, name = recipientsTo[i], address = "SMTP:" + recipientsTo[i] };
                    // Each entry is written at offset i * recipientSize, so the native side sees a
                    // contiguous array; fDeleteOld is false because the freshly allocated memory
                    // holds nothing to free.
                    Marshal.StructureToPtr(recipient, recipients + i * recipientSize, false);
                }
                for(int i = 0; i < attachments.Count; i++)
                {
                    // A position of -1 keeps the attachment out of the body text; path is the file
                    // that is read, and name is only the file name shown to the user.
                    var file = new MapiFileDesc { position = -1, path = attachments[i], name = Path.GetFileName(attachments[i]) };
                    Marshal.StructureToPtr(file, files + i * fileSize, false);
                }
                message.recipCount = recipientsTo.Count;
                message.recips = recipientsTo.Count > 0 ? recipients : IntPtr.Zero;
                message.fileCount = attachments.Count;
                message.files = attachments.Count > 0 ? files : IntPtr.Zero;

                int result = MAPISendMail(IntPtr.Zero, IntPtr.Zero, message, MAPI_DIALOG | MAPI_LOGON_UI, 0);
                log.Debug($"{Helper.GetCurrentMethod()} done {result}");
                return(result);
            }
            finally
            {
                // DestroyStructure frees the ANSI strings that StructureToPtr allocated for each
                // entry, which must happen before the blocks holding them are released.
                for(int i = 0; i < recipientsTo.Count; i++)
                {
                    Marshal.DestroyStructure(recipients + i * recipientSize, typeof(MapiRecipDesc));
                }
                for(int i = 0; i < attachments.Count; i++)
                {
                    Marshal.DestroyStructure(files + i * fileSize, typeof(MapiFileDesc));
                }
                Marshal.FreeHGlobal(recipients);
                Marshal.FreeHGlobal(files);
            }
        }

        [DllImport("MAPI32.DLL", CharSet = CharSet.Ansi)]
        private static extern int MAPISendMail(IntPtr session, IntPtr hwnd, MapiMessage message, int flags, int reserved);

        /// <summary>
        /// Because this is a class, the marshaler hands MAPISendMail a pointer to it; the field
        /// order has to follow the native MapiMessage layout exactly.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        private class MapiMessage
        {
            public int reserved;
            public string subject;
            public string noteText;
            public string messageType;
            public string dateReceived;
            public string conversationID;
            public int flags;
            public IntPtr originator;
            public int recipCount;
            public IntPtr recips;
            public int fileCount;
            public IntPtr files;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        private class MapiRecipDesc
        {
            public int reserved;
            public int recipClass;
            public string name;
            public string address;
            public int eIDSize;
            public IntPtr entryID;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        private class MapiFileDesc
        {
            public int reserved;
            public int flags;
            public int position;
            public string path;
            public string name;
            public IntPtr type;
        }
    }
}
