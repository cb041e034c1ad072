using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace EVDEZA.Connection.Reflection
{
    public class D4Type
    {
        #region Members
        private static System.IO.SearchOption searchTypeMode;

        public static System.IO.SearchOption SearchTypeMode
        {
            get { return D4Type.searchTypeMode; }
        }

        #endregion

        #region Creation / Recherche
        private D4Type()
        {

        }
        /// <summary>
        /// Créée un tableau de type object à partir d'une chaine de caractère séparé par un séparateur
        /// </summary>
        /// <param name="content"></param>
        /// <param name="separator"></param>
        /// <param name="keepSeparator">Garde le séparateur avant chacun des éléments</param>
        /// <returns></returns>
        public static List<object> CreateListFromD4ParamString(string content, string separator, bool keepSeparator)
        {
            List<object> lOutList = new List<object>();
            // A null or empty content or separator gives an empty list, never null.
            if (!string.IsNullOrEmpty(content) && !string.IsNullOrEmpty(separator))
            {
                // Only the whole string is trimmed; the individual items keep their surrounding
                // spaces. Empty items are dropped, so ";a;;b" with ";" gives "a", "b", or ";a",
                // ";b" when keepSeparator is set.
                content = content.Trim();
                string[] lTabOut = content.Split(new string[] {separator}, StringSplitOptions.RemoveEmptyEntries);
                if (keepSeparator)
                {
                    for (int i = 0; i < lTabOut.Length; i++)
                    {
                        lTabOut[i] = separator + lTabOut[i];
                    }
                }

                lOutList = new List<object>(lTabOut);
            }

            return lOutList;
        }

        /// <summary>
        /// Retourne la valeur de la proprété demandée over instance
        /// </summary>
        /// <param name="propetyName">nom de la propriétée</param>
        /// <param name="instance">objet d'the on interroge</param>
        /// <returns></returns>
        public static object GetPropertyValue(string propetyName, object instance)
        {
            object lOutValue = null;
            if (instance != null)
            {
                // An unknown property name yields a null PropertyInfo, so the call returns null
                // instead of throwing. GetProperty throws if the name is null or ambiguous.
                PropertyInfo lPropInfo = instance.GetType().GetProperty(propetyName);
                lOutValue = GetPropertyValue(lPropInfo, instance, null);
            }
            return lOutValue;
        }
        /// <summary>
        /// Retourne la valeur de la proprété demandée over instance
        /// </summary>
        /// <param name="info">PropertyInfo en circuit</param>
        /// <param name="instance">objet d'the on interroge</param>
        /// <returns></returns>
        public static object GetPropertyValue(PropertyInfo info, object instance)
        {
            return GetPropertyValue(info, instance, null);
        }

        /// <summary>
        /// Retourne la valeur de la proprété demandée over instance
        /// </summary>
        /// <param name="info">PropertyInfo en circuit</param>
        /// <param name="instance">objet d'the on interroge</param>
        /// <returns></returns>
        public static object GetPropertyValue(PropertyInfo info, object instance, object[] index)
        {
            object lOutValue = null;
            if (info != null)
            {
                // A null instance is only valid for static properties; index is null for
                // non-indexed properties.
                lOutValue = info.GetValue(instance, index);
            }
            return lOutValue;
        }

        /// <summary>
        /// Set the specialized value
        /// </summary>
        /// <param name="propetyName">property to set</param>
        /// <param name="value">value to set</param>
        /// <param name="instance">object target</param>
        public static void SetPropertyValue(string propetyName, object value, object instance)
        {
            if (instance != null)
            {
                // An unknown property name is silently ignored.
                PropertyInfo lPropInfo = instance.GetType().GetProperty(propetyName);
                SetPropertyValue(lPropInfo, value, instance);
            }
        }
        /// <summary>
        /// Set the specialized value
        /// </summary>
        /// <param name="info">PropertyInfo objet</param>
        /// <param name="value">value to set</param>
        /// <param name="instance">object target</param>
        public static void SetPropertyValue(PropertyInfo info, object value, object instance)
        {
            SetPropertyValue(info, value, instance, null);
        }
        /// <summary>
        /// Set the specialized value
        /// </summary>
        /// <param name="info">PropertyInfo objet</param>
        /// <param name="value">value to set</param>
        /// <param name="instance">object target</param>
        public static void SetPropertyValue(PropertyInfo info, object value, object instance, object[] index)
        {
            if (info != null)
            {
                info.SetValue(instance, value, index);
            }
        }

        /// <summary>
        /// Recherche de la propriété d'un type ayant pour attribut un Flag specifié
        /// </summary>
        /// <param name="type">Le type de l'objet</param>
        /// <param name="attributeFlagType">le flag type</param>
        /// <param name="inherit">true si l'Attribut doit être hérité</param>
        /// <returns>Une instance de PropertyInfo</returns>
        public static PropertyInfo FindPropertyFromAttributeFlag(System.Type type, System.Type attributeFlagType, bool inherit)
        {
            PropertyInfo lOutInfo = null;
            if (type != null && attributeFlagType != null)
            {
                System.Reflection.PropertyInfo[] lTabPropInfo = type.GetProperties();

                foreach (PropertyInfo lPropInfo in lTabPropInfo)
                {
                    // Returns the first public property carrying the attribute, in the order
                    // reflection lists them.
                    object[] lTabObjAttr = lPropInfo.GetCustomAttributes(attributeFlagType, inherit);
                    if (lTabObjAttr.Length > 0)
                    {
                        lOutInfo = lPropInfo;
                        break;
                    }
                }
            }

            return lOutInfo;
        }

        public static object Create(System.Type type)
        {
            object lOut = null;

            if (type != null)
            {
                // A type that exposes a public static Singleton property returns that shared
                // instance. Otherwise a new instance is made through the public parameterless
                // constructor, and that call throws if no such constructor exists.
                PropertyInfo lPropInfo = type.GetProperty("Singleton", BindingFlags.Static | BindingFlags.Public | BindingFlags.GetProperty);
                if (lPropInfo != null)
                {
                    lOut = lPropInfo.GetValue(null, null);
                }
                else
                {
                    lOut = type.InvokeMember("New", BindingFlags.CreateInstance,
                        null, null, null);
                }
            }
            return lOut;
        }

        /// <summary>
        /// retourne un flux stream associé un fichier ressource dans l'assembply
        /// </summary>
        /// <param name="assemblyDirectory"></param>
        /// <param name="assemblyName"></param>
        /// <param name="ressourceName"></param>
        /// <returns></returns>
        public static System.IO.Stream FindRessourcesInAssembly(string assemblyDirectory, string assemblyName, string ressourceName)
        {
            if (assemblyDirectory == "")
            {
                // The directory is the calling assembly's folder, ending with a separator.
                assemblyDirectory = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetCallingAssembly().Location) + System.IO.Path.DirectorySeparatorChar;
            }
            // The directory and the name are joined without a separator, so the directory must end
            // with one. Only the empty string triggers the default above; a null directory goes
            // straight into the concatenation.
            Assembly assembly = System.Reflection.Assembly.LoadFrom(assemblyDirectory + assemblyName);
            if (assembly != null)
            {
                return assembly.GetManifestResourceStream(ressourceName);
            }

            return null;
        }

        /// <summary>
        /// Find the type target on the current local directory
        /// </summary>
        /// <param name="typeName">name of the target type</param>
        /// <returns></returns>
        public static System.Type FindType(string typeName)
        {
            System.Type outType = null;

            bool searchShortName = false;
            // A name containing a dot is tried first as a qualified name. On failure, or if
            // nothing is found, the last segment is searched among all public types in the host
            // directory, so "A.B.Foo" can resolve to any type named Foo.
            if (typeName.Contains("."))
            {// from namespace
                try
                {
                    outType = System.Type.GetType(typeName);
                }
                catch (System.Exception ex)
                {
                    searchShortName = true;
                }
            }
            else
            {
                searchShortName = true;
            }

            if (searchShortName || outType == null)
            {
                string[] lTabStrName = typeName.Split('.');
                typeName = lTabStrName[lTabStrName.Length - 1];
                outType = FindType(typeName, typeof(object));
            }
            return outType;
        }

        /// <summary>
        /// Find the type target on the current local directory
        /// </summary>
        /// <param name="typeName">name of the target type</param>
        /// <param name="typeOfInterface">type of the interface</param>
        /// <returns></returns>
        public static System.Type FindType(string typeName, Type typeOfInterface)
        {
            Type outType = null;
            ArrayList interfaceList = new ArrayList();
            interfaceList.Add(typeOfInterface);
            List<System.Type> lTabFindedType = FindTypeFromDirectory(typeOfInterface);
            foreach (System.Type lType in lTabFindedType)
            {
                // The first type whose simple or full name matches wins. Search order follows the
                // directory listing and then the loaded assemblies, with the requested type itself
                // last.
                if (lType.Name == typeName || lType.FullName == typeName)
                {
                    outType = lType;
                    break;
                }
            }
            return outType;
        }

        /// <summary>
        /// Retourne un dictionnaire de type dont la clef est le nom du type dans le fichier
        /// </summary>
        /// <param name="targetType"></param>
        /// <returns></returns>
        public static Dictionary<string, System.Type> FindTypeFromDirectory2(System.Type targetType)
        {
            Dictionary<string, System.Type> lOutDico = new Dictionary<string, System.Type>();

            //rechargement des types
            System.Collections.Generic.List<System.Type> lTabFindedType = FindTypeFromDirectory(targetType);

            //ajout d'eventuelles nouveaux types
            foreach (System.Type lType in lTabFindedType)
            {
                // Keys are upper-cased simple names, so types whose names differ only by case or
                // namespace collide. The first one found is kept.
                if (!lOutDico.ContainsKey(lType.Name.ToUpper()))
                {
                    lOutDico.Add(lType.Name.ToUpper(), lType);
                }
            }

            return lOutDico;
        }

        public static List<System.Type> FindTypeFromDirectory(System.Type targetType)
        {
            return FindTypeFromDirectory(targetType, string.Empty);
        }

        public static List<System.Type> FindTypeFromDirectory(System.Type targetType, string directory)
        {
            List<System.Type> lOutList = new List<System.Type>();

            if (targetType != null)
            {
                List<System.Type> interfaceList = new List<Type>();
                interfaceList.Add(targetType);
                ArrayList lTabFindedType =
                    FindTypeFromDirectory(D4MatchType.TYPE, directory, string.Empty, interfaceList);

                lOutList.AddRange((System.Type[])(lTabFindedType.ToArray(typeof(System.Type))));
            }
            return lOutList;
        }

        /// <summary>
        /// Scans assemblies from a directory plus those loaded in the domain for concrete public
        /// types matching any entry of interfaceList. It returns types or file paths, depending on
        /// matchType. Failures on single files or types are ignored.
        /// </summary>
        public static ArrayList FindTypeFromDirectory(D4MatchType matchType, string assemblyDirectory, string assemblySearchPattern, List<System.Type> interfaceList)
        {
            Type[] lTabTypes;

            ArrayList result = new ArrayList();                         // this arraylist will contain all the result we return
            ArrayList fileNames = new ArrayList();
            // This value is never read again.
            Assembly lAssemblyCalling = Assembly.GetCallingAssembly();
            if (lAssemblyCalling == null)
            {
                lAssemblyCalling = Assembly.GetExecutingAssembly();
            }

            try
            {
                // An empty or null directory means the host file location.
                if (assemblyDirectory == "" || assemblyDirectory == string.Empty || assemblyDirectory == null)
                {
                    assemblyDirectory = HostInfos.HostFileLocation;
                }
                // Without a pattern, both .exe and .dll files are scanned. The depth of the search
                // depends on SearchTypeMode, which is never assigned here and so keeps its
                // default.
                if (assemblySearchPattern == "" || assemblySearchPattern == string.Empty || assemblySearchPattern == null)
                {
                    //exe
                    string[] files = System.IO.Directory.GetFiles(assemblyDirectory, "*.exe", SearchTypeMode);
                    fileNames.AddRange(files);

                    //dll
                    string[] files2 = System.IO.Directory.GetFiles(assemblyDirectory, "*.dll", SearchTypeMode);
                    fileNames.AddRange(files2);
                }
                else
                {
                    string[] files = System.IO.Directory.GetFiles(assemblyDirectory, assemblySearchPattern, SearchTypeMode);
                    fileNames.AddRange(files);
                }
            }
            catch (System.Exception ex)
            {
                // If the directory cannot be listed, the scan falls back to this assembly only.
                fileNames.Add(Assembly.GetExecutingAssembly());
            }

            // Assemblies already loaded in the domain are always scanned as well, so types are
            // found even with an empty or unreadable directory.
            Assembly[] assemblyArray = System.AppDomain.CurrentDomain.GetAssemblies();
            fileNames.AddRange(assemblyArray);


            foreach (Object fileName in fileNames)
            {
                Assembly assembly = null;
                string file = string.Empty;
                try
                {
                    if (fileName is string)
                    {
                        file = (string)fileName;
                        try
                        {
                            foreach (Assembly domainAssembly in assemblyArray)
                            {
                                // A file whose name matches an assembly already in the domain
                                // reuses that assembly instead of loading it again. The comparison
                                // is on file name only and ignores case, so files with the same
                                // name in different folders count as one. Dynamic assemblies have no file.
                                if (!domainAssembly.IsDynamic && System.IO.Path.GetFileName(domainAssembly.Location).ToUpper() == System.IO.Path.GetFileName(file).ToUpper())
                                {
                                    assembly = domainAssembly;
                                    break;
                                }
                            }

                            // Files whose name contains ".VSHOST." are never loaded.
                            if (assembly == null && !file.ToUpper().Contains(".VSHOST."))
                            {// attention il est impossible de charger les fichiers en vshost like GaiaHost.vsost.dll car le code secu dotnet reconnait .ms comme une dll du framework
                                assembly = System.Reflection.Assembly.LoadFrom(file);
                            }
                        }
                        catch (System.Exception ex)
                        {
                            // A file that cannot be loaded is skipped and the scan goes on with
                            // the next one.
                            continue; //It is likely that we are loading an empty or corrupt file
                        }
                    }
                    if (fileName is System.Reflection.Assembly)
                    {
                        assembly = (System.Reflection.Assembly)fileName;
                    }
                }
                catch
                {
                }

                if (assembly != null)
                {
                    lTabTypes = null;
                    try
                    {
                        // GetTypes can throw when dependencies fail to load; the whole assembly is
                        // then skipped rather than taking the types it did manage to read.
                        lTabTypes = assembly.GetTypes();
                    }
                    catch (System.Exception ex)
                    {
                    }

                    if (lTabTypes != null)
                    {
                        foreach (Type type in lTabTypes)
                        {
                            foreach (Type interfaceToMatch in interfaceList)
                            {
                                try
                                {
                                    // A type matches when it is the requested type, derives from
                                    // it, or implements an interface with the same simple name.
                                    // The interface test compares names only, so an unrelated
                                    // interface sharing that name also matches.
                                    if (type == interfaceToMatch || type.IsSubclassOf(interfaceToMatch) || type.GetInterface(interfaceToMatch.Name) != null)
                                    {
                                        // Only concrete public types are kept; abstract classes
                                        // and interfaces are skipped even when they match.
                                        if (!type.IsAbstract && type.IsPublic)
                                        {
                                            if (matchType == D4MatchType.FILENAME)
                                            {
                                                // In FILENAME mode the list holds paths, so a file
                                                // with several matching types is added only once.
                                                // Assemblies taken from the current domain leave the
                                                // path empty, and that empty path is recorded the
                                                // first time one of them matches.
                                                if (result.IndexOf(file, 0) == -1)
                                                {
                                                    result.Add(file);
                                                }
                                                // In FILENAME mode one matching type is enough to
                                                // record the file, so the remaining requested types
                                                // are not checked for this type.
                                                break; //No use to check for the rest of the matching Interfaces
                                            }

                                            if (matchType == D4MatchType.TYPE)
                                            {
                                                // The same type can be reached twice, once through
                                                // its file and once through the list of loaded
                                                // assemblies; this check keeps it once.
                                                if (!result.Contains(type))
                                                {
                                                    result.Add(type);
                                                }
                                            }
                                        }

                                    }
                                }
                                catch (System.Exception ex)
                                {
                                }
                            }
                        }
                    }
                }
            }
            // Each requested base type that was itself found is moved to the end of the result.
            // Matching types found earlier keep their order before it, so a caller taking the
            // first entry gets a derived or implementing type rather than the base.
            foreach (System.Type lType in interfaceList)
            {
                if (result.Contains(lType))
                {
                    int index = result.IndexOf(lType);
                    result.RemoveAt(index);
                    result.Add(lType);
                }
            }
            return result;
        }

        #endregion
    }
}
