/*
 * Carries certificate bytes, key bytes and a password as settable properties without validation.
 * The setters store the array references as given, so later changes to a caller's array show
 * through.
 */
using System;

namespace CFDStamp
{
    public class SignInfo
    {
        private Byte[] _bCER;
        public Byte[] ByteCER
        {
            get
            {
                return this._bCER;
            }
            set
            {
                this._bCER = value;
            }
        }
        
        private Byte[] _bKEY;
        public Byte[] ByteKEY
        {
            get
            {
                return this._bKEY;
            }
            set
            {
                this._bKEY = value;
            }
        }
        
        private String _password;
        public string Password
        {
            get
            {
                return this._password;
            }
            set
            {
                this._password = value;
            }
        }

        public SignInfo()
        {
        }
    }
}
