/// <summary>
/// The simple command Main registers for the image-based editions: the encrypted-file splitter.
/// </summary>
public class SimpleCommandBase : EncryptFileCommand
{
}
