// Stand-in of the environment's interface through which its compiler asks an object for the
// language model that the object contributes.
namespace PELTELOR.ElreVia.Core.LanguageModel
{
    public interface ILanguageModelProvider
    {
        /// <summary>The object's language model, or null when it contributes none.</summary>
        string GetLanguageModel();
    }
}
