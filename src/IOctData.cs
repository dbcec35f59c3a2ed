namespace RENVOTIX
{
	/// <summary>
	/// Data that writes itself to and reads itself from a COctStream.
	/// </summary>
	public interface IOctData
	{
		void Clear();
		void MarshalTo( COctStream os );
		void UnmarshalFrom( COctStream os );
		void CloneTo( IOctData oDestination );
	}
}
