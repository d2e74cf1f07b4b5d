/*
 * Event data that carries a single text message, set by the constructor and readable or
 * replaceable through Message.
 */
using System;

namespace FWupdaterLibrary
{
    public class FWUpdaterEventArgs : EventArgs
    {
        private string message;
        public FWUpdaterEventArgs(String s)
        { message = s; }
        public String Message
        {
            get { return message; }
            set { message = value; }
        }
    }
}
