using System;
using System.Collections.Generic;

namespace DalvoNo.Core.Searching
{
    /// <summary>
    /// Represents a node in the searchable property tree structure.
    /// Contains metadata about a discovered property including its type, 
    /// path, and UI presentation hints.
    /// </summary>
    public class PropertyNode
    {
        /// <summary>
        /// Null or empty means no display name was set, so the getter falls back to PropertyName.
        /// </summary>
        private string? _uiDisplayName;
        /// <summary>
        /// -1 marks an unknown maximum, so zero stays free to mean a real limit of zero characters.
        /// </summary>
        private int _uiMaxLength = -1;
        /// <summary>
        /// -1 marks an unknown minimum, kept apart from zero for the same reason as the maximum.
        /// </summary>
        private int _uiMinLength = -1;

        /// <summary>
        /// Gets or sets the name of the property (e.g., "BirthDate", "FirstName").
        /// </summary>
        public string PropertyName { get; set; } = null!;

        /// <summary>
        /// Gets or sets the full dot-separated path from the root entity 
        /// (e.g., "RelatedDoctor.BirthDate", "Family.Doctors.$type.Name").
        /// </summary>
        public string FullPath { get; set; } = null!;

        /// <summary>
        /// Gets or sets the .NET type of this property.
        /// </summary>
        public Type PropertyType { get; set; } = null!;

        /// <summary>
        /// Gets or sets whether this property can be searched directly.
        /// </summary>
        public bool IsDirectlySearchable { get; set; }

        /// <summary>
        /// Gets or sets the list of child nodes for navigational properties.
        /// </summary>
        public List<PropertyNode> Children { get; set; } = [];

        /// <summary>
        /// Gets or sets whether this property is a collection type (List&lt;T&gt;, IEnumerable&lt;T&gt;, etc.).
        /// </summary>
        public bool IsCollection { get; set; }

        /// <summary>
        /// Gets or sets the element type of the collection (e.g., Doctor for List&lt;Doctor&gt;).
        /// </summary>
        public Type? CollectionElementType { get; set; }

        /// <summary>
        /// Gets or sets the user-friendly display name for UI binding.
        /// If not explicitly set, falls back to PropertyName.
        /// </summary>
        public string UIDisplayName
        {
            // An empty string is treated like null, so assigning "" brings back the PropertyName
            // fallback.
            get => string.IsNullOrEmpty(_uiDisplayName) ? PropertyName : _uiDisplayName;
            set => _uiDisplayName = value;
        }

        /// <summary>
        /// Gets or sets the suggested input control type for the UI.
        /// </summary>
        public UserInputHint UIInputHint { get; set; }

        /// <summary>
        /// Gets or sets the maximum length constraint.
        /// Defaults to -1 (unknown).
        /// </summary>
        public int UIMaxLength
        {
            // No range check here: any value, including negatives other than -1, is stored as
            // given.
            get => _uiMaxLength;
            set => _uiMaxLength = value;
        }

        /// <summary>
        /// Gets or sets the minimum length constraint.
        /// Defaults to -1 (unknown).
        /// </summary>
        public int UIMinLength
        {
            // Stored as given, with no check against UIMaxLength; callers keep the two consistent.
            get => _uiMinLength;
            set => _uiMinLength = value;
        }

        /// <summary>
        /// Gets or sets the regex pattern for validation, if available.
        /// </summary>
        public string? UIRegexPattern { get; set; }

        /// <summary>
        /// Gets or sets a collection of suggested values for dropdown/autocomplete UI.
        /// </summary>
        public IEnumerable<object>? UISuggestedValues { get; set; }

        /// <summary>
        /// Gets or sets the derived type to which this property should be cast when building 
        /// EF Core queries (via <c>(other as DerivedType).Property</c>). Null for non-derived types.
        /// </summary>
        public Type? CastToTypeIfDerived { get; set; }

        /// <summary>
        /// Returns a string representation showing the property name and type.
        /// </summary>
        public override string ToString()
        {
            // The element type is shown only when both the collection flag and the element type
            // are set. A collection node with a null element type shows PropertyType.Name instead.
            string elementInfo = IsCollection && CollectionElementType is not null
                ? $"List<{CollectionElementType.Name}"
                : PropertyType.Name;

            // Empty for non-derived properties, so only cast-bearing nodes get the extra "(Type) "
            // text.
            string inheritanceStem =
                CastToTypeIfDerived is not null ? $"({CastToTypeIfDerived.Name}) " : string.Empty;

            // The display name goes first, so a node with no explicit UI name shows its
            // PropertyName here.
            return $"{UIDisplayName}{inheritanceStem} ({elementInfo}) [{FullPath}";
        }
    }
}
