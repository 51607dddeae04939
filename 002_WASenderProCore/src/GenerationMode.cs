/*
 * Picks Random or Sequential generation; Random, being zero, is the default.
 */
namespace WASenderPro.Core;

public enum GenerationMode
{
    Random,
    Sequential,
}
