// Declares the namespace that PrepareOneSample imports; it holds no types.
namespace Telbezo.Palplus.SampleLibrary.Resources.FileSystem
{
}
