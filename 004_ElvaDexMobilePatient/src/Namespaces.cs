// Namespaces that the code imports with `using` but that hold nothing it uses: declared empty so
// the imports resolve.
namespace ElvaDex.Mobile.Patient.Constants { }
namespace ElvaDex.Mobile.Patient.Extensions { }
