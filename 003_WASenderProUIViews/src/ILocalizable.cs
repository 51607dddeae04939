namespace WASenderPro.UI;

/// <summary>A view that redraws its texts when the language changes.</summary>
public interface ILocalizable
{
    void ApplyLanguage();
}
