using System;

namespace DiagProtocol
{
	/// <summary>
	/// FieldSizeAttribute class
	/// 
	/// When used with the SerialisationFieldAttribute, this attribute specifies the shpae of the element of the property that it is applied to.
	/// 
	/// length of zero means its not used.
	/// length > 0 means its a non-array element of multiple bytes.
	/// 
	/// The UT_Serialisation class will take this into account when executing serialisation.
	/// 
	/// </summary>
	[AttributeUsage(AttributeTargets.Property)]
    public class FieldSizeAttribute : Attribute
    {
        private int Length;
        public double version;
		
		/// <summary>
		/// A length of 0 leaves the property as it is. A positive length marks one element that is
		/// that many bytes wide.
		/// </summary>
		public FieldSizeAttribute(int length)
        {
			Length = length;
			version = 1.0;
        }
		
		public int GetLength()
        {
            return Length;
        }
	}
	
	/// <summary>
	/// SerialisationFieldAttribute
	/// 
	/// This attribute is applied to a property that is to be serialised using an instance of the UT_Serialisation class.
	/// 
	/// 
	/// </summary>
	[AttributeUsage(AttributeTargets.Property)]
    public class SerialisationFieldAttribute : Attribute
    {
        private int Sequence;
        public double version;
		
		/// <summary>
		/// The sequence number is only stored here and read back through GetSequence. Both
		/// attributes always set version to 1.0.
		/// </summary>
		public SerialisationFieldAttribute(int seq)
        {
			Sequence = seq;
			version = 1.0;
        }
		
		public int GetSequence()
        {
            return Sequence;
        }
    }
}
