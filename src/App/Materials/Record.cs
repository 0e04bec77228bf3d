/*
 * Data holder pairing a byte payload with offset, length and version.
 */
namespace App.Materials
{
    class Record
    {
        [Bytes(1)]
        public byte[]Payload;
        public
           int Offset ;
        public
           int Length;
        public
           int Version;
        /// <summary>
        /// Fields stay at defaults: Payload null, integers zero.
        /// </summary>
        public  
           Record(){
    }
    }
}
