namespace BELVOVEX.Dsp.IIR
{
	/// <summary>
	/// The responses BiQuadKernel.Calculate designs; Custom keeps hand-set coefficients.
	/// </summary>
	public enum FilterType
	{
		LP,
		HP,
		BP,
		Notch,
		AllPass,
		Peak,
		LowShelf,
		HighShelf,
		Custom
	}
}
