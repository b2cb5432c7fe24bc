namespace Pelravia;

internal sealed partial class MainForm
{
    /// <summary>The notification sound menu's choice ("off", one of Windows' sounds, or a .wav
    /// file): kept, and played once so you hear what you picked.</summary>
    private void ChooseSound(string setting)
    {
        state.Sound = setting;
        state.Save();
        Sounds.Play(setting);
    }
}
