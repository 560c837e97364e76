/*
 * Credential payload for one cardholder Guid: any number of cards plus one face and one finger
 * record. Each record is a set of raw byte arrays that nothing here interprets.
 */
using System;

namespace Torvinix.ModelHelper.Models
{
    public class CredentialModel
    {        
        public Guid cardholderguid { get; set; }      
        /// <summary>
        /// Cards are an array so several can be carried, while face and finger data come as single
        /// objects with numbered slots.
        /// </summary>
        public CardCredentialData[] cardcredentials { get; set; }
        public FaceCredentialData facecredentials { get; set; }
        public FingerCredentialData fingercredentials { get; set; }
    }

    public class CardCredentialData
    {
        /// <summary>
        /// Each card has two flags, a type byte, a bit length and the raw card bytes. The bit
        /// length is carried separately from the byte array's own length.
        /// </summary>
        public bool issmartcard { get; set; }
        public bool iscustom { get; set; }
        public byte type { get; set; }
        public byte bitlength { get; set; }
        public byte[] carddata { get; set; }
    }
    public class FaceCredentialData
    {
        public byte[]  FACEIMG_1 { get; set; }       
        public byte[] FACETMPL_1 { get; set; }        
        public byte[] FACEIMG_2 { get; set; }        
        public byte[] FACETMPL_2 { get; set; }        
        public byte[] FACEIMG_EX_1 { get; set; }
        public byte[] FACETMPL_EX_1 { get; set; } 
        public byte[] FACEIMG_EX_2 { get; set; } 
        public byte[] FACETMPL_EX_2 { get; set; }
        public byte[] FACE_IR_IMG_1 { get; set; }
        public byte[] FACE_IR_IMG_2 { get; set; }
        public byte[] FACE_IR_TEMP_1 { get; set; }
        public byte[] FACE_IR_TEMP_2 { get; set; }              
    }
    public class FingerCredentialData
    {
        /// <summary>
        /// Ten numbered template slots. Unused slots may stay null, since nothing here fills them.
        /// </summary>
        public byte[] FingerScanTemp_1 { get; set; }
        public byte[] FingerScanTemp_2 { get; set; }
        public byte[] FingerScanTemp_3 { get; set; }
        public byte[] FingerScanTemp_4 { get; set; }
        public byte[] FingerScanTemp_5 { get; set; }
        public byte[] FingerScanTemp_6 { get; set; }
        public byte[] FingerScanTemp_7 { get; set; }
        public byte[] FingerScanTemp_8 { get; set; }
        public byte[] FingerScanTemp_9 { get; set; }
        public byte[] FingerScanTemp_10 { get; set; }
    }
}
