using System;
using System.CodeDom.Compiler;
using System.Reflection;
using System.IO;
using System.Windows.Forms;
using Microsoft.CSharp;

namespace Subassembly
{
	/// <summary>
	/// Static part of Subassembly's managed code
	/// </summary>
	internal class Entwässerungsrinne
	{
		private static object _subassemblyProxy;
		private static MethodInfo _DrawMethod;
		private static MethodInfo _GetLogicalNamesMethod;
		private static MethodInfo _GetInputParametersMethod;
		private static MethodInfo _GetOutputParametersMethod;

		/// <summary>
		/// Static constructor, will be called once when this class being instantiated.
		/// </summary>
		static Entwässerungsrinne()
		{
			// Static fields are reset explicitly so they start in a known null state.
			_subassemblyProxy = null;
			_DrawMethod = null;
			_GetLogicalNamesMethod = null;
			_GetInputParametersMethod = null;
			_GetOutputParametersMethod = null;

			// The proxy sits beside this assembly, while the template is read from the host
			// executable's folder.
			string proxyDllPath = "";
			string currentModulePath;
			currentModulePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
			proxyDllPath = Path.Combine(currentModulePath, "bb0cb168cea049ffb098bd89b8330eeb_Proxy.dll");

			string proxyDllTemplateFilePath;
			string brimetoNavigationDir;
			brimetoNavigationDir = Path.GetDirectoryName(Application.ExecutablePath);
			proxyDllTemplateFilePath = Path.Combine(brimetoNavigationDir, "ProxyDllTemplate.tpl");

			//determine to compile per-user proxy dll or not
			bool needCompileProxyDll = false;
			if (!File.Exists(proxyDllPath))
				needCompileProxyDll = true;
			else
			{
				// Check if last write time of dll is eariler than tpl. 
				if (File.Exists(proxyDllTemplateFilePath))
				{
					DateTime proxyDllModifyTime = File.GetLastWriteTime(proxyDllPath);
					DateTime proxyDllTemplateFileModifyTime = File.GetLastWriteTime(proxyDllTemplateFilePath);
					// Rebuild only when the template was written after the proxy; equal timestamps
					// keep the existing proxy.
					if (proxyDllModifyTime < proxyDllTemplateFileModifyTime)
						needCompileProxyDll = true;
				}
				else // If the tpl file doesn't exist, dont't do anything here
				{
				}
			}

			if (needCompileProxyDll)
			{
				// Open tpl file and read out the content
				string templateSourceCode = File.ReadAllText(proxyDllTemplateFilePath);

				// Replace the Tokens with actual class name, xaml file name and so on
				templateSourceCode = templateSourceCode.Replace("%SubassemblyClassName_Proxy%", "Entwässerungsrinne");
				templateSourceCode = templateSourceCode.Replace("%XamlFileName_Proxy%", "bb0cb168cea049ffb098bd89b8330eeb");
				templateSourceCode = templateSourceCode.Replace("%Version_Proxy%", "10.5.604.0");

				// Now we've got the source code for proxy dll
				string assemblyReference1 = "System.Windows.Forms.dll";
				string assemblyReference2 = "Microsoft.CSharp.dll";
				string assemblyReference3 = "System.dll";

				string[] assembliesReferenced = new string[]{assemblyReference1, 
																assemblyReference2, 
																assemblyReference3};

				// Delete if the file already exists
				if (File.Exists(proxyDllPath))
					File.Delete(proxyDllPath);
				// Compile per-user proxy dll
				CompileCodes(templateSourceCode, assembliesReferenced, proxyDllPath);
			}
			// Initialize methods
			InitializeMethods(proxyDllPath);
		}

		// Initialize all necessary methods.
		private static void InitializeMethods(string dllFile)
		{
			try
			{
				// LoadFrom locks the loaded file for the process lifetime, so a later rebuild in
				// the same process cannot delete or overwrite it.
				Assembly proxyAsm = Assembly.LoadFrom(dllFile);
				// The type name must match the namespace and class the template emits after token
				// replacement; throwOnError makes a mismatch land in the catch below.
				System.Type type = proxyAsm.GetType("Autodesk.SubassemblyComposer.CivilRuntime.Entwässerungsrinne", true);

				// Initialize method of "Draw"
				_DrawMethod = type.GetMethod("Draw");
				// Initialize method of "GetLogicalNames"
				_GetLogicalNamesMethod = type.GetMethod("GetLogicalNames");
				// Initialize method of "GetInputParameters"
				_GetInputParametersMethod = type.GetMethod("GetInputParameters");
				// Initialize method of "GetOutputParameters"
				_GetOutputParametersMethod = type.GetMethod("GetOutputParameters");

				// Finally, create the instance of proxy object
				_subassemblyProxy = Activator.CreateInstance(type);
			}
			catch (Exception e)
			{
				// Keep the cause instead of leaving null fields for the calls to trip over
				throw new System.ApplicationException("Failed to load proxy assembly!", e);
			}
		}

		// Compile source codes into an dll.
		private static void CompileCodes(string sourceCodes, string[] assembliesReferenced, string outputDLLPath)
		{
			// The third argument asks for debug information, which also writes a symbol file next
			// to the dll.
			CompilerParameters compilerParameters = new CompilerParameters(assembliesReferenced, outputDLLPath, true);
			// Create dll file
			compilerParameters.GenerateExecutable = false;
			using (CSharpCodeProvider provider = new CSharpCodeProvider())
			{
				CompilerResults result = provider.CompileAssemblyFromSource(compilerParameters, sourceCodes);
				if(result.Errors.HasErrors)
				{
					// This exception escapes the static constructor, so the type fails with
					// TypeInitializationException and stays unusable for the rest of the process.
					string errors = "";
					foreach (CompilerError error in result.Errors)
						errors += Environment.NewLine + error;
					throw new System.ApplicationException("Failed to compile assembly from source!" + errors);
				}
			}
		}

		// This is called by Civil3D in order to allow the user defined methods to create new geometry components
		// utilizing the ModelGenerator interface.
		public void Draw()
		{
			// Draw passes no arguments, so the proxy's Draw must be parameterless; a mismatch
			// throws TargetParameterCountException.
			_DrawMethod.Invoke(_subassemblyProxy, null);
		}

		// This is called by Civil3D to find out which logical ids should be used with various derived geometry
		// components.
		public void GetLogicalNames()
		{
			_GetLogicalNamesMethod.Invoke(_subassemblyProxy, null);
		}

		// This is called by Civil3D to get the list of ouput parameters defined by this subassembly.
		public void GetOutputParameters()
		{
			_GetOutputParametersMethod.Invoke(_subassemblyProxy, null);
		}

		// This is called by Civil3D to get the list of input parameters required by this subassembly.
		public void GetInputParameters()
		{
			_GetInputParametersMethod.Invoke(_subassemblyProxy, null);
		}
	}
}
