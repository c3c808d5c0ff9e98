/*
 * Заглушка Revit API — не код Autodesk: файл общих параметров и привязки. Файл читается по
 * строкам GROUP (ID, NAME) и PARAM (GUID, NAME, DATATYPE, DATACATEGORY, GROUP, …) с табуляцией;
 * новые группы и определения дописываются в тот же файл, поэтому следующее открытие их находит.
 * Привязка связывает GUID определения с категориями.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.ApplicationServices
{
    public class Application
    {
        public string SharedParametersFilename { get; set; } = "";
        public Creation.Application Create { get; } = new Creation.Application();

        public DefinitionFile OpenSharedParameterFile()
        {
            return string.IsNullOrEmpty(SharedParametersFilename) || !File.Exists(SharedParametersFilename)
                ? null
                : new DefinitionFile(SharedParametersFilename);
        }
    }
}

namespace Autodesk.Revit.Creation
{
    public class Application
    {
        public CategorySet NewCategorySet() { return new CategorySet(); }
        public InstanceBinding NewInstanceBinding(CategorySet categories) { return new InstanceBinding(categories); }
    }
}

namespace Autodesk.Revit.DB
{
    public class DefinitionFile
    {
        internal DefinitionFile(string path)
        {
            Groups = new DefinitionGroups(path);
            foreach (string line in File.ReadAllLines(path))
            {
                string[] c = line.Split('\t');
                if (c[0] == "GROUP" && c.Length >= 3)
                    Groups.List.Add(new DefinitionGroup(path, int.Parse(c[1]), c[2]));
                else if (c[0] == "PARAM" && c.Length >= 6)
                    Groups.List.Find(g => g.Id.ToString() == c[5])?.Definitions.List.Add(new ExternalDefinition(c[2], new Guid(c[1])));
            }
        }

        public DefinitionGroups Groups { get; }
    }

    public class DefinitionGroups
    {
        private readonly string _path;
        internal readonly List<DefinitionGroup> List = new List<DefinitionGroup>();

        internal DefinitionGroups(string path) { _path = path; }

        public DefinitionGroup this[string name] { get { return List.Find(g => g.Name == name); } }

        public DefinitionGroup Create(string name)
        {
            if (this[name] != null) throw new ArgumentException("Группа «" + name + "» уже есть.");
            var group = new DefinitionGroup(_path, List.Count + 1, name);
            File.AppendAllText(_path, "GROUP\t" + group.Id + "\t" + name + "\r\n");
            List.Add(group);
            return group;
        }
    }

    public class DefinitionGroup
    {
        internal readonly int Id;

        internal DefinitionGroup(string path, int id, string name)
        {
            Id = id;
            Name = name;
            Definitions = new Definitions(path, id);
        }

        public string Name { get; }
        public Definitions Definitions { get; }
    }

    public class Definitions
    {
        private readonly string _path;
        private readonly int _groupId;
        internal readonly List<Definition> List = new List<Definition>();

        internal Definitions(string path, int groupId) { _path = path; _groupId = groupId; }

        public Definition this[string name] { get { return List.Find(d => d.Name == name); } }

        public Definition Create(ExternalDefinitionCreationOptions options)
        {
            if (this[options.Name] != null) throw new ArgumentException("Параметр «" + options.Name + "» уже есть.");
            var definition = new ExternalDefinition(options.Name, options.GUID);
            File.AppendAllText(_path, "PARAM\t" + options.GUID + "\t" + options.Name + "\tTEXT\t\t" + _groupId + "\t"
                + (options.Visible ? 1 : 0) + "\t" + options.Description + "\t" + (options.UserModifiable ? 1 : 0) + "\r\n");
            List.Add(definition);
            return definition;
        }
    }

    public abstract class Definition
    {
        protected Definition(string name) { Name = name; }
        public string Name { get; }
    }

    public class ExternalDefinition : Definition
    {
        internal ExternalDefinition(string name, Guid guid) : base(name) { GUID = guid; }
        public Guid GUID { get; }
    }

    public class ExternalDefinitionCreationOptions
    {
        /// <summary>
        /// The type argument is dropped, so every definition this stub writes is TEXT, while Revit
        /// records the chosen spec.
        /// </summary>
        public ExternalDefinitionCreationOptions(string name, ForgeTypeId type) { Name = name; }
        public string Name { get; }
        public Guid GUID { get; set; }
        public bool UserModifiable { get; set; }
        public bool Visible { get; set; }
        public string Description { get; set; }
    }

    public class CategorySet
    {
        internal readonly List<Category> Items = new List<Category>();

        public bool Insert(Category category)
        {
            if (Items.Contains(category)) return false;
            Items.Add(category);
            return true;
        }
    }

    public class InstanceBinding
    {
        internal InstanceBinding(CategorySet categories) { Categories = categories; }
        public CategorySet Categories { get; }
    }

    public class BindingMap
    {
        private readonly Document _doc;
        private readonly Dictionary<Guid, InstanceBinding> _bound = new Dictionary<Guid, InstanceBinding>();

        internal BindingMap(Document doc) { _doc = doc; }

        public bool Contains(Definition definition)
        {
            return definition is ExternalDefinition external && _bound.ContainsKey(external.GUID);
        }

        public bool Insert(Definition definition, InstanceBinding binding)
        {
            _doc.RequireTransaction();
            if (Contains(definition)) return false;
            _bound[((ExternalDefinition)definition).GUID] = binding;
            return true;
        }

        internal bool Binds(Guid guid, Category category)
        {
            return category != null && _bound.TryGetValue(guid, out InstanceBinding b) && b.Categories.Items.Contains(category);
        }
    }
}
