namespace TalneNia.Visible
{
	/// <summary>
	/// The guide data a DRI tuner's host process serves over .NET Remoting (DRIRecorder gets it
	/// with Activator.GetObject); no members are called on it.
	/// </summary>
	public interface IEPGDataSource
	{
	}
}
