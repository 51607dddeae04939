/*
 * Holds CSS selectors for WhatsApp Web elements, with each array offering alternative selectors
 * for one element. It also holds a JavaScript probe that counts how many elements match the
 * chat-list and QR-code selectors.
 */
using System;

namespace WASenderPro.Engine
{
    /// <summary>
    /// WhatsApp Web DOM selectors, grouped by the element they locate.
    /// </summary>
    internal static class Selectors
    {
        /// <summary>
        /// An arrow function that returns one string, such as "#pane-side=1 | canvas=0 | ...",
        /// pairing each of its eight selectors with its match count. Its list is the six LoggedIn
        /// selectors plus "canvas" and "div[data-ref]" from QrCode.
        /// </summary>
        public const string DomProbeJs = """
() => {
        const sels = ['#pane-side', 'div[data-testid=\'chat-list\']', 'div[aria-label=\'Chat list\']',
                     '#side div[role=\'grid\']', '#app div[role=\'grid\']', 'div[data-testid=\'list-item\']',
                     'canvas', 'div[data-ref]'];
        return sels.map(s => s + '=' + document.querySelectorAll(s).length).join(' | ');
    }
""" ;

        /// <summary>
        /// Runs from labelled canvases to a bare "canvas", which matches any canvas on the page.
        /// </summary>
        public static readonly string[] QrCode      = { "canvas[aria-label='Scan me!']", "canvas[aria-label*='Scan']", "div[data-ref] canvas", "canvas" };
        /// <summary>
        /// Any of these elements points to the chat list, which only shows after login.
        /// </summary>
        public static readonly string[] LoggedIn    = { "#pane-side", "div[data-testid='chat-list']", "div[aria-label='Chat list']", "#side div[role='grid']", "#app div[role='grid']", "div[data-testid='list-item']" };
        public static readonly string[] SendButton  = { "span[data-icon='wds-ic-send-filled']", "[data-testid='send']", "span[data-icon='send']", "footer button[aria-label='Send']" };
        public static readonly string[] MessageBox  = { "div[data-testid='conversation-compose-box-input']", "div[contenteditable='true'][data-tab='10']", "footer div[contenteditable='true']", "div[aria-placeholder='Type a message']" };
        public static readonly string[] Dialog      = { "div[data-animate-modal-body='true']", "div[role='dialog']" };
        public static readonly string[] ChatHeaderTitle = { "header span[title]", "div[data-testid='conversation-header'] span[title]" };

        public static readonly string[] AttachButton = { "span[data-icon='ic-attach-file']", "div[title='Attach']", "span[data-icon='plus']", "button[aria-label='Attach']" };
        public static readonly string[] FileInput    = { "input[type='file'][accept*='image']", "input[type='file']" };
        /// <summary>
        /// The last entry is also in MessageBox, so it can match the normal compose box as well.
        /// </summary>
        public static readonly string[] CaptionBox   = { "div[contenteditable='true'][data-tab='9']", "div[aria-placeholder='Add a caption…']", "footer div[contenteditable='true']" };

        public static readonly string[] GroupNameBox = { "div[contenteditable='true'][data-tab='3']", "div[aria-placeholder='Enter group name']" };
        /// <summary>
        /// The New group member search, and the first contact it lists for the number typed.
        /// </summary>
        public static readonly string[] MemberSearchBox = { "input[placeholder='Search name or number']", "div[aria-placeholder='Search name or number']" };
        public static readonly string[] MemberResult    = { "div[role='listitem']", "div[data-testid='cell-frame-container']" };
        /// <summary>
        /// Mixes title, test-id and aria-label attributes so that more than one markup variant can
        /// match.
        /// </summary>
        public static readonly string[] NewChatButton = { "div[title='New chat']", "[data-testid='new-chat']", "button[aria-label='New chat']" };
    }
}
