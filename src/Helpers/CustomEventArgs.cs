/*
 * Event payload that carries a message text and an opened flag.
 */
using System;

namespace PrineRio.Helpers
{
    public class CustomEventArgs : EventArgs
    {
        public string Message { get; set; }
        public bool IsOpened { get; set; }
    }
}
