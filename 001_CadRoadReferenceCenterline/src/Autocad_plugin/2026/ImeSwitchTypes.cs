namespace CadRoadReferenceCenterline.Ime
{
	internal interface IImePlatformAdapter
	{
		ImePlatformResult Apply(ImeInputState target);
	}

	internal enum ImeSwitchOutcome
	{
		IgnoredDisabled,
		NoContextChange,
		TargetNotConfigured,
		Applied,
		PlatformFailed
	}

	internal enum ImeInteractionContext
	{
		CommandLine,
		ChineseTextEditing
	}
}
