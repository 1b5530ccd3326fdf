namespace ResonanceCloudBridge.Pages
{
	/// <summary>
	/// The answer to UpdatePrompt; None until a button is pressed.
	/// </summary>
	public enum UpdatePromptResult
	{
		None,
		DontAskAgain,
		Later,
		UpdateNow
	}
}
