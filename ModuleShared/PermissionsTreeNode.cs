/*
 * A node in a permission tree, holding a short Name and a list of children. Its dotted Node path
 * is built by walking Parent links up to the root. Parent is not serialised, so after loading or
 * building a tree, UpdateHeirarchy must be called on the root to restore parent links before Node
 * is read. Node caches the first value it computes.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ModuleShared
{
	public class PermissionsTreeNode : IPermissionsTreeNode
	{
		public string Name { get; set; }
		private string _DisplayName;
		public string DisplayName
		{
			get
			{
				if (!string.IsNullOrWhiteSpace(_DisplayName))
					return _DisplayName;
				// With no display name set, the name is derived from Name through DeCamelCase.
				return Name.DeCamelCase();
			}
			set
			{
				_DisplayName = value;
			}
		}
		public string Description { get; set; }
		[JsonIgnore]
		public IPermissionsTreeNode Parent { get; set; }

		public IList<IPermissionsTreeNode> Children { get; set; }

		/// <summary>
		/// The setter only adds when no child already has that name. It adds value as-is without
		/// checking its Name against key, and it never replaces an existing child.
		/// </summary>
		public IPermissionsTreeNode this[string key] { get => Children.FirstOrDefault(c => c.Name == key); set { if (!Children.Any(c => c.Name == key)) Children.Add(value); } }

		public override string ToString()
		{
			return $"{DisplayName} : {Name} ({Children.Count})";
		}

		private string GetFullNodeName()
		{
			IPermissionsTreeNode nd = this;
			var nodes = new List<string>();
			do
			{
				nodes.Insert(0, nd.Name);
				nd = nd.Parent;
			} while (nd != null);
			// Blank names, such as an unnamed root, are dropped, so root → "Core" → "Start" gives
			// "Core.Start".
			return string.Join(".", nodes.Where(p => !string.IsNullOrWhiteSpace(p)));
		}

		private string _Node;
		public string Node
		{
			get
			{
				// The value is cached on first read, so reading it before parent links are set
				// keeps a short path.
				if (_Node == null)
					_Node = GetFullNodeName();
				return _Node;
			}
			set
			{
				_Node = value;
			}
		}

		public bool ContainsNode(string node)
		{
			return Children.Any(c => c.Name == node);
		}
		#region Manager Code
		public PermissionsTreeNode()
		{
			Children = new List<IPermissionsTreeNode>();
		}

		public void UpdateHeirarchy()
		{
			lock (Children)
			{
				foreach (var ch in Children)
				{
					ch.Parent = this;
					ch.UpdateHeirarchy();
				}
			}
		}

		public void Add(PermissionsTreeNode value)
		{
			// PermissionsTreeNode does not override Equals, so two distinct nodes with the same
			// Name can both be added here.
			if (!Children.Contains(value))
				Children.Add(value);
		}


		public bool Remove(string node)
		{
			var n = this[node];
			if (n != null)
			{
				Children.Remove(n);
				return true;
			}
			return false;
		}
		#endregion
	}
}
