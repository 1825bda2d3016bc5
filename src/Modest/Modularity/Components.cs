using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Modest.Modularity
{
	/// <summary>
	/// The registry of the components that the loaded plug-ins provide.
	/// </summary>
	public sealed class Components
	{
		public static Components Instance { get; } = new Components();

		private readonly List<IComponent> components = new List<IComponent>();
		private readonly List<Assembly> plugins = new List<Assembly>();

		private Components()
		{
			// Lets BinaryFormatter find the types of plug-ins that were loaded by path.
			AppDomain.CurrentDomain.AssemblyResolve += (sender, e) => plugins.FirstOrDefault(plugin => plugin.FullName == e.Name);
		}

		/// <summary>
		/// Loads the plug-in fileName from the folder that holds this library and registers one
		/// instance of each of its components; a file that is not there, or loaded already, is
		/// skipped.
		/// </summary>
		public void LoadPlugin(string fileName)
		{
			var path = Path.Combine(Path.GetDirectoryName(typeof(Components).Assembly.Location), fileName);
			if (!File.Exists(path))
				return;

			var assembly = Assembly.LoadFrom(path);
			if (plugins.Contains(assembly))
				return;
			plugins.Add(assembly);
			foreach (var type in assembly.GetExportedTypes())
			{
				if (typeof(IComponent).IsAssignableFrom(type) && !type.IsAbstract && type.GetConstructor(Type.EmptyTypes) != null)
					components.Add((IComponent)Activator.CreateInstance(type));
			}
		}

		public IEnumerable<IComponent> AvailableComponents => components;

		public IComponent this[Guid id] => components.FirstOrDefault(component => component.Id == id);

		public IComponent GetRequired(Guid id)
		{
			return this[id] ?? throw new KeyNotFoundException("No component with id " + id + " is loaded.");
		}
	}
}
