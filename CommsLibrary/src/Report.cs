/*
 * Abstract holder for a report's byte buffer and its length; the HIDDevice passed to the
 * constructor is not kept.
 */
using System;
using FileIO;

namespace CommsLibrary
{
    internal abstract class Report
    {
        private byte[] m_arrBuffer;
        private int m_nLength;

        public Report(HIDDevice oDev)
        {
        }

        protected void SetBuffer(Byte[] arrBytes)
        {
            m_arrBuffer = arrBytes;
            // BufferLength is set only here, so assigning Buffer directly leaves it at the old
            // length; a null array throws.
            m_nLength = m_arrBuffer.Length;
        } //SetBuffer

        public Byte[] Buffer
        {
            get { return m_arrBuffer; }
            set { m_arrBuffer = value; }
        } //Buffer

        public int BufferLength
        {
            get { return m_nLength; }
        } //BufferLength
    }
}
