using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using System.Reflection;

namespace DalvoNo.Core.Searching
{
    /// <summary>
    /// Scans a model (entity or EF Core model) using reflection to build a list
    /// of searchable properties represented as PropertyNode objects.
    /// Includes information like the property type (including collection element type),
    /// suggested values, and potential related types from EF Core metadata.
    /// </summary>
    public static class ModelPropertyScanner
    {
        // List of primitive/simple types that are directly searchable/nodes
        private static readonly HashSet<Type> DirectlySearchableTypes = new HashSet<Type>
        {
            typeof(string),
            typeof(DateTime), typeof(DateTimeOffset), typeof(TimeSpan), typeof(DateOnly), typeof(TimeOnly),
            typeof(Guid),
            typeof(decimal), typeof(double), typeof(float),
            typeof(bool),
            typeof(byte), typeof(sbyte), typeof(char),
            typeof(int), typeof(uint), typeof(long), typeof(ulong), typeof(short), typeof(ushort)
        };

        // List of known namespaces that typically start references to other standalone entities
        private static readonly HashSet<string> RelevantEntityNamespaces = new HashSet<string> {
            "DalvoNo.Core.Domain.Entities",
            "DalvoNo.Core.Domain.Models"
        };

        /// <summary>
        /// These separators are written into FullPath and parsed again by BuildNodeFromPath.
        /// Changing them makes paths stored with the old values unresolvable.
        /// </summary>
        public static string DerivedTypePathSeparatorStart = " is ";
        public static string DerivedTypePathSeparatorEnd = "<";
        public static string DerivedTypeCastFunctionName = "As";

        /// <summary>
        /// Scans a model type to produce a graph of searchable/displayable properties.
        /// </summary>
        /// <typeparam name="TEntity">The entity type to scan.</typeparam>
        /// <param name="maxDepth">Maximum recursion depth.</param>
        /// <returns>A list of root PropertyNode objects representing the top-level searchable properties.</returns>
        // Base public method
        public static List<PropertyNode> GetPropertyGraph<TEntity>(int maxDepth = 5) where TEntity : class
        {
            // Call the internal helper without an EF Core model
            return GetPropertyGraphInternal(typeof(TEntity), string.Empty, 0, maxDepth, new HashSet<Type>(), null);
        }

        /// <summary>
        /// Scans a model type using reflection and the EF Core model to build a graph
        /// of searchable/displayable properties as PropertyNode objects.
        /// Includes information like the property type (including collection element type),
        /// suggested values, and potential related entity types from metadata.
        /// </summary>
        /// <typeparam name="TEntity">The root entity type to scan.</typeparam>
        /// <param name="efModel">The IModel instance from the DbContext.</param>
        /// <param name="maxDepth">Maximum recursion depth.</param>
        /// <returns>A list of root PropertyNode objects representing the top-level searchable properties.</returns>
        public static List<PropertyNode> GetPropertyGraph<TEntity>(IModel efModel, int maxDepth = 5) where TEntity : class
        {
            if (efModel == null) throw new ArgumentNullException(nameof(efModel));
            // Call the internal helper with the EF Core model
            return GetPropertyGraphInternal(typeof(TEntity), string.Empty, 0, maxDepth, new HashSet<Type>(), efModel);
        }

        /// <summary>
        /// Internal recursive helper method to build the graph.
        /// </summary>
        private static List<PropertyNode> GetPropertyGraphInternal(Type currentType, string currentPath, int depth, int maxDepth, HashSet<Type> visitedTypesInCurrentPath, IModel? efModel)
        {
            var propertyNodes = new List<PropertyNode>();

            // The visited set holds only the types on the current branch. A type can therefore
            // appear in several sibling branches, but never twice along one chain.
            if (depth >= maxDepth || visitedTypesInCurrentPath.Contains(currentType))
            {
                return propertyNodes; // Return empty if depth or cycle limit reached
            }

            // Create a new HashSet for the children's path to avoid cross-contamination between sibling branches and current type
            // Make a copy of the visited state and add current type for the recursive calls going down
            var childrenVisitedTypes = new HashSet<Type>(visitedTypesInCurrentPath) { currentType };

            var t = currentType;
            // Indexers and unreadable properties have no searchable value. [NotMapped] properties
            // are skipped so they do not appear in the search tree.
            var props = t.GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanRead && p.GetIndexParameters().Length == 0 && p.GetCustomAttribute<NotMappedAttribute>() == null);
            foreach (var prop in props)
            {
                var attr = prop.GetCustomAttribute<SearchUIAttribute>();

                var propFullPath = string.IsNullOrEmpty(currentPath) ? prop.Name : $"{currentPath}.{prop.Name}";
                
                if(attr == null)
                {
                    System.Type underlyingPropertyType = Nullable.GetUnderlyingType(prop.PropertyType) ?? prop.PropertyType;
                    var collectionElementType = GetCollectionElementType(prop.PropertyType); // Get element type for potential collection navigation


                    // Properties with no attribute never become nodes themselves. Only their
                    // descendants that carry the attribute surface, and they are added flat into
                    // this level's list under the longer path.
                    bool isNonTerminalComplexPropertyType = collectionElementType == null && !IsDirectlySearchableType(underlyingPropertyType) && !underlyingPropertyType.IsValueType && !DirectlySearchableTypes.Contains(underlyingPropertyType) && !underlyingPropertyType.IsEnum;

                    // Value-type and enum elements are excluded, so collections of scalars with no
                    // attribute contribute nothing.
                    bool isNonTerminalComplexCollectionElementType = collectionElementType != null && !IsDirectlySearchableType(collectionElementType) && !collectionElementType.IsValueType && !DirectlySearchableTypes.Contains(collectionElementType) && !collectionElementType.IsEnum;

                    // 2. Recurse into ACTUAL sub-object/collections ONLY if it's not directly searchable
                    if (isNonTerminalComplexPropertyType)
                    {
                        // It's a non-searchable sub-object (e.g., a navigation to another entity).
                        // Recurse into its properties to find searchable ones deeper down.
                        propertyNodes.AddRange(GetPropertyGraphInternal(prop.PropertyType, propFullPath, depth + 1, maxDepth, childrenVisitedTypes, efModel));
                    }
                    else if (isNonTerminalComplexCollectionElementType)
                    {
                        // Children of a collection share the collection's path with no index, so
                        // every element's properties map to one path.
                        propertyNodes.AddRange(GetPropertyGraphInternal(collectionElementType, propFullPath, depth + 1, maxDepth, childrenVisitedTypes, efModel));
                    }


                    // --- Handle Polymorphic Navigation Subtypes via EF Core Metadata ---
                    // If this property is represented in the EF Core model as a navigation
                    // that points to an entity type which has defined subtypes (inheritance),
                    // then we need to find those subtypes and recursively explore *their*
                    // properties, potentially as virtual children under this property's path.
                    if (efModel != null && isNonTerminalComplexPropertyType && !prop.PropertyType.IsSealed && GetCollectionElementType(prop.PropertyType) == null)
                    {
                        // Find the EF Core entity type for the property's declared type
                        var efDeclaredEntityType = efModel.FindEntityType(prop.PropertyType);

                        // Null when the declared CLR type is not an entity type in the EF model,
                        // so plain classes get no subtype expansion.
                        if (efDeclaredEntityType != null)
                        {
                            // Get the derived types known to EF Core from the metadata graph
                            foreach (var derivedEfEntityType in efDeclaredEntityType.GetDirectlyDerivedTypes())
                            {
                                // Now recursively explore the PROPERTIES of the derived CLR type, but map their paths
                                // to be children of the original property path + the derived type name.
                                Type derivedClrType = derivedEfEntityType.ClrType; // Get the CLR type of the derived EF entity
                                
                                // Path segment format: property name, then " is ", then the
                                // derived CLR type name, then "<". For example "Owner is
                                // Company<". BuildNodeFromPath splits on '.' and parses this
                                // format back, so a type name or separator containing '.' would
                                // break that round trip.
                                var derivedEfEntityTypeDotString = prop.Name + DerivedTypePathSeparatorStart + derivedClrType.Name + DerivedTypePathSeparatorEnd;
                                var derivedPropFullPath = string.IsNullOrEmpty(currentPath) ? derivedEfEntityTypeDotString : $"{currentPath}.{derivedEfEntityTypeDotString}";

                                // Only direct subtypes are expanded here. Deeper subtypes are
                                // reached because the recursion meets the derived type's own
                                // navigations, not its base chain.
                                propertyNodes.AddRange(GetPropertyGraphInternal(derivedClrType, derivedPropFullPath, depth + 1, maxDepth, childrenVisitedTypes, efModel));
                            }
                        }
                    }
                }

                else // attr != null // We have a SearchUIAttribute for this property
                {
                    // Build the full path for THIS property node
                    var fullProperty = string.IsNullOrEmpty(currentPath) ? prop.Name : $"{currentPath}.{prop.Name}";
                    
                    // Always create the node if it has the Attribute.
                    var node = ExtractNode(prop, fullProperty, null, attr);
                    // ExtractNode in this file always returns a node, so this branch is always
                    // taken.
                    if (node != null) // Should not be null if prop is valid, but good check
                    {
                        propertyNodes.Add(node); // Add the (potentially scalar or container) node

                        // Continue recursion on node if not scalar, not collection, etc.
                        if (!node.IsDirectlySearchable && !node.IsCollection)
                        {
                            // Check if the underlying PROPERTY TYPE of this node is itself searchable.
                            // If not directly searchable (e.g., it's a class/complex type), continue recursion into ITS children.
                            if (!IsDirectlySearchableType(node.PropertyType) && !node.PropertyType.IsValueType)
                            {
                                // Recurse into the node's PropertyType, using the node's FullPath as the base for children.
                                node.Children.AddRange(GetPropertyGraphInternal(node.PropertyType, fullProperty, depth + 1, maxDepth, childrenVisitedTypes, efModel));
                            }
                        }
                        else if (node.IsCollection && node.CollectionElementType != null)
                        {
                            // Check if the COLLECTION ELEMENT TYPE is itself searchable,
                            // OR if it's a collection of a value type/enum.
                            // If the element is not directly searchable (e.g., it's a collection of complex objects),
                            // continue recursion FOR THE ELEMENT TYPE.
                            // Check against underlying nullable type for enums/primitives
                            Type elementUnderlyingType = Nullable.GetUnderlyingType(node.CollectionElementType) ?? node.CollectionElementType;

                            // Element types in the namespaces listed in RelevantEntityNamespaces
                            // are treated as terminal, just like primitives and enums, so they are
                            // not recursed into.
                            if (!IsDirectlySearchableType(elementUnderlyingType) && !elementUnderlyingType.IsEnum && !DirectlySearchableTypes.Contains(elementUnderlyingType))
                            {
                                // Recurse into the node's CollectionElementType, using the node's FullPath as the base for children.
                                node.Children.AddRange(GetPropertyGraphInternal(node.CollectionElementType, fullProperty, depth + 1, maxDepth, childrenVisitedTypes, efModel));
                            }
                        }
                        // Note: We don't check for derived types of COLLECTION ELEMENTS here, only PROPERTY TYPES.
                    }

                    // --- Handle Polymorphic Subtypes of attributed properties via EF Core Metadata ---
                    // Only the attributed properties declared on each derived type are added, cast to that derived type.
                    if (efModel != null && !prop.PropertyType.IsValueType && !prop.PropertyType.IsSealed && GetCollectionElementType(prop.PropertyType) == null)
                    {
                        // Same subtype lookup as the branch for properties with no attribute.
                        // Here, though, only attributed properties declared on the subtype itself
                        // are taken, not a full recursion.
                        var efDeclaredEntityType = efModel.FindEntityType(prop.PropertyType);

                        if (efDeclaredEntityType != null)
                        {
                            foreach (var derivedEfEntityType in efDeclaredEntityType.GetDirectlyDerivedTypes())
                            {
                                Type derivedClrType = derivedEfEntityType.ClrType;

                                var derivedTypeSegment = prop.Name + DerivedTypePathSeparatorStart + derivedClrType.Name + DerivedTypePathSeparatorEnd;
                                var derivedTypePath = string.IsNullOrEmpty(currentPath) ? derivedTypeSegment : $"{currentPath}.{derivedTypeSegment}";

                                // DeclaredOnly skips inherited properties, which the base type's
                                // node already covers.
                                foreach (var derivedProp in derivedClrType.GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly).Where(p => p.GetCustomAttribute<NotMappedAttribute>() == null))
                                {
                                    var derivedAttr = derivedProp.GetCustomAttribute<SearchUIAttribute>();
                                    if (derivedAttr == null)
                                    {
                                        continue;
                                    }

                                    var derivedPropFullPath = $"{derivedTypePath}.{derivedProp.Name}";
                                    // derivedClrType is recorded as CastToTypeIfDerived so
                                    // consumers can cast to the subtype before accessing the
                                    // property.
                                    var derivedNode = ExtractNode(derivedProp, derivedPropFullPath, derivedClrType, derivedAttr);

                                    if (derivedNode != null)
                                    {
                                        // Derived nodes are added as siblings of the attributed
                                        // node, not as its children.
                                        propertyNodes.Add(derivedNode);

                                        // Continue recursion on node if not scalar, not collection, etc.
                                        if (!derivedNode.IsDirectlySearchable && !derivedNode.IsCollection)
                                        {
                                            if (!IsDirectlySearchableType(derivedNode.PropertyType) && !derivedNode.PropertyType.IsValueType)
                                            {
                                                derivedNode.Children.AddRange(GetPropertyGraphInternal(derivedNode.PropertyType, derivedPropFullPath, depth + 1, maxDepth, childrenVisitedTypes, efModel));
                                            }
                                        }
                                        else if (derivedNode.IsCollection && derivedNode.CollectionElementType != null)
                                        {
                                            Type derivedElementUnderlyingType = Nullable.GetUnderlyingType(derivedNode.CollectionElementType) ?? derivedNode.CollectionElementType;
                                            if (!IsDirectlySearchableType(derivedElementUnderlyingType) && !derivedElementUnderlyingType.IsEnum && !DirectlySearchableTypes.Contains(derivedElementUnderlyingType))
                                            {
                                                derivedNode.Children.AddRange(GetPropertyGraphInternal(derivedNode.CollectionElementType, derivedPropFullPath, depth + 1, maxDepth, childrenVisitedTypes, efModel));
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return propertyNodes;
        }

        /// <summary> Extracts and constructs a PropertyNode for a given prop and full path + type. </summary>
        private static PropertyNode? ExtractNode(PropertyInfo prop, string fullPath, Type? castToTypeIfDerived, SearchUIAttribute searchUiAttribute)
        {
            var node = new PropertyNode
            {
                PropertyName = prop.Name,
                FullPath = fullPath,
                PropertyType = prop.PropertyType,
                CastToTypeIfDerived = castToTypeIfDerived
            };

            // Determine Searchable Status
            System.Type underlyingType = Nullable.GetUnderlyingType(prop.PropertyType) ?? prop.PropertyType;
            // Enums and the listed primitives, including their nullable forms, count as directly
            // searchable. Nullable<int> therefore behaves like int.
            node.IsDirectlySearchable = underlyingType.IsEnum || DirectlySearchableTypes.Contains(underlyingType);

            // Determine Collection Status
            Type? elementType = GetCollectionElementType(prop.PropertyType);
            node.IsCollection = elementType != null;
            node.CollectionElementType = elementType;

            // Use attribute values (which may be empty/null if constructor was used)
            // Default DisplayName to property name if attribute/constructor gave empty
            node.UIDisplayName = string.IsNullOrEmpty(searchUiAttribute.DisplayName) ? prop.Name : searchUiAttribute.DisplayName;
            node.UIInputHint = searchUiAttribute.InputHint; // Use the value from the attribute/default param
            node.UIMaxLength = searchUiAttribute.MaxLength; // Use the value from the attribute/default param
            node.UIMinLength = searchUiAttribute.MinLength; // Use the value from the attribute/default param
            node.UIRegexPattern = searchUiAttribute.RegexPattern; // Use the value from the attribute/default param

            // Handle Suggested Values via Method Name
            if (!string.IsNullOrEmpty(searchUiAttribute.SuggestedValuesProviderMethod))
            {
                // With no provider type given, the method is looked up on the type that declares
                // the property. For a derived node, that is the derived class.
                var providerType = searchUiAttribute.SuggestedValuesProviderType ?? prop.DeclaringType;
                var methodInfo = providerType
                                    ?.GetMethod(searchUiAttribute.SuggestedValuesProviderMethod, BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic);

                // Read null or parameterless
                if (methodInfo != null && methodInfo.GetParameters().Length == 0 && typeof(IEnumerable).IsAssignableFrom(methodInfo.ReturnType))
                {
                    // The method is invoked as static with no arguments. An exception it throws is
                    // logged and yields null suggestions instead of stopping the scan.
                    try { node.UISuggestedValues = ((IEnumerable?)methodInfo.Invoke(null, null))?.Cast<object>().ToList(); }
                    catch (Exception ex) { Console.WriteLine($"Error invoking provider method {methodInfo.Name}: {ex.Message}"); node.UISuggestedValues = null; }
                }
                else if (methodInfo == null)
                {
                    Console.WriteLine($"Warning: Suggested values method '{searchUiAttribute.SuggestedValuesProviderMethod}' not found on '{providerType?.Name ?? "null"}'.");
                }
                else
                {
                    Console.WriteLine($"Warning: Suggested values method '{searchUiAttribute.SuggestedValuesProviderMethod}' on '{providerType?.Name}' is not parameterless or doesn't return IEnumerable.");
                }
            }

            return node;
        }
        /// <summary>
        /// Helper to build a PropertyNode for a (potentially derived) property path.
        /// </summary>
        public static PropertyNode? BuildNodeFromPath(Type rootType, string fullPath)
        {
            // Every failure in resolving the path returns null rather than throwing.
            if (rootType == null || string.IsNullOrEmpty(fullPath)) return null;
            Type prev = rootType;
            PropertyInfo? lastProp = null;
            SearchUIAttribute? attr = null;
            var parts = fullPath.Split('.');
            foreach (var part in parts)
            {
                string name = part;
                System.Type? derivedType = null;
                // A segment such as "Owner is Company<" names property Owner, cast to type
                // Company. The segment must contain " is " and end with "<"; otherwise the whole
                // segment is taken as a plain property name.
                int starIdx = part.IndexOf(DerivedTypePathSeparatorStart, StringComparison.Ordinal);
                if (starIdx >= 0 && part.EndsWith(DerivedTypePathSeparatorEnd))
                {
                    name = part.Substring(0, starIdx);
                    var typeStart = starIdx + DerivedTypePathSeparatorStart.Length;
                    // For "Owner is Company<", starIdx is 5 and typeStart is 9, so the length is
                    // 18 - 9 - 1 = 8, giving "Company". Math.Max keeps the length from going
                    // negative on odd input.
                    var typeStr = part.Substring(typeStart, Math.Max(0, part.Length - typeStart - DerivedTypePathSeparatorEnd.Length));
                    // The derived type is looked up by its short name, relative to the type
                    // reached so far. An unresolved name makes the whole path unresolvable.
                    derivedType = TypeFromAnyAssembly(prev, typeStr);
                    if (derivedType == null)
                    {
                        return null;
                    }
                }
                // A segment can start directly with " is ", which leaves the name empty. In that
                // case no property is read and only the type jump below applies.
                if (!string.IsNullOrEmpty(name))
                {
                    // Find the property on the type (case-insensitive).
                    var currentTypeProp = prev.GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                    if (currentTypeProp == null)
                    {
                        return null; // Path invalid on the type
                    }
                    lastProp = currentTypeProp;
                    attr = currentTypeProp.GetCustomAttribute<SearchUIAttribute>();
                    prev = GetCollectionElementType(currentTypeProp.PropertyType) ?? currentTypeProp.PropertyType; // Current type for the next segment
                }

                // --- Handle the Derived Type Jump ---
                if (derivedType != null)
                {
                    // The jump is applied after the property step, so the next segment is read on
                    // the derived type instead of the declared property type.
                    prev = derivedType;
                }
            }

            // Reached when every segment had an empty name, since then no property was ever found.
            if (lastProp == null)
            {
                return null; // Path incomplete or invalid
            }

            // Pass the final found property and its attribute, falling back to a default attribute.
            // Pass the final property prop, with CastToTypeIfDerived = null because the path direction handles it.
            return ExtractNode(lastProp, fullPath, null, attr ?? new SearchUIAttribute(lastProp.Name));
        }

        // Helper to find a type by name in all loaded assemblies
        private static System.Type? TypeFromAnyAssembly(Type? baseType, string name)
        {
            // Build a list of assemblies to search, prioritizing the base type's assembly when available
            var assembliesToSearch = AppDomain.CurrentDomain.GetAssemblies().ToList();

            // GetAssemblies normally already includes this assembly. In that case it is searched
            // in load order, not moved to the front.
            if (baseType?.Assembly != null && !assembliesToSearch.Contains(baseType.Assembly))
            {
                assembliesToSearch.Insert(0, baseType.Assembly);
            }

            foreach (var assembly in assembliesToSearch)
            {
                // The full name is tried first. After that, the base type's namespace is prefixed,
                // which is what resolves the short names written by the scanner.
                var type = assembly.GetType(name, throwOnError: false, ignoreCase: true);

                if (type != null)
                {
                    return type;
                }

                // If baseType is known, also try to resolve within the same namespace as base type (when name is unqualified)
                if (baseType?.Namespace is string ns)
                {
                    // This resolves only subtypes that share the namespace of the type reached so
                    // far. A subtype in another namespace needs a qualified name here.
                    type = assembly.GetType(ns + "." + name, throwOnError: false, ignoreCase: true);
                    if (type != null)
                    {
                        return type;
                    }
                }
            }

            // Last resort: try Type.GetType
            return System.Type.GetType(name, throwOnError: false, ignoreCase: true);
        }

        // Helper method to determine whether a type belongs to one of the relevant entity namespaces
        private static bool IsDirectlySearchableType(Type type)
        {
            // Types with no namespace, such as those in the global namespace, are never matched.
            if (type?.Namespace == null)
            {
                return false;
            }

            // Ordinal rules do not apply to this prefix test: StartsWith with no comparison
            // argument uses the current culture. A prefix also matches sub-namespaces.
            return RelevantEntityNamespaces.Any(rn => type.Namespace.StartsWith(rn));
        }

        // Helper method to get the element type of a collection/enumerable (string is IEnumerable<char>)
        private static Type? GetCollectionElementType(Type? type)
        {
            // A string implements IEnumerable<char> but is a scalar here, not a collection.
            if (type == null || type == typeof(string)) return null;
            if (type.IsArray) return type.GetElementType();
            // Non-generic collection types other than arrays, for example a class deriving from
            // List<T>, return null here and are treated as non-collections.
            if (typeof(IEnumerable).IsAssignableFrom(type) && type.IsGenericType)
            {
                var genericInterface = type.GetInterfaces().FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>));
                if (genericInterface != null) return genericInterface.GetGenericArguments()[0];
                // Covers a property declared as IEnumerable<T> itself, because GetInterfaces does
                // not list the type itself.
                if (type.GetGenericTypeDefinition() == typeof(IEnumerable<>)) return type.GetGenericArguments()[0];
            }
            return null;
        }

        // Method to flatten the graph for easier iteration/display
        public static List<PropertyNode> FlattenPropertyGraph(List<PropertyNode> graph)
        {
            var flatList = new List<PropertyNode>();
            // A null graph gives an empty list, not an exception.
            if (graph == null) { return flatList; }
            foreach (var node in graph)
            {
                FlattenNodeRecursive(node, flatList);
            }
            return flatList;
        }

        private static void FlattenNodeRecursive(PropertyNode? node, List<PropertyNode> flatList)
        {
            if (node == null)  { return; }
            // Parents come before their children (pre-order), which keeps a container ahead of its
            // sub-fields when displayed.
            flatList.Add(node);
            foreach (var child in node.Children)
            {
                FlattenNodeRecursive(child, flatList);
            }
        }
    }
}
