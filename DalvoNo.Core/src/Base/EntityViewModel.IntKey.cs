using System.Linq.Expressions;
using FluentValidation;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.Extensions.DependencyInjection;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using DalvoNo.Core.Abstractions;
using DalvoNo.Core.DataAccess;
using DalvoNo.Core.Searching;

namespace DalvoNo.Core.Base;
/// <summary>
/// Manage an entity with standard validation and CRUD operations.
///
/// Used when entity has exactly one primary key.
/// </summary>
public class EntityViewModel<T>(Repository<T> repository, Expression<Func<T, int>> idSelector,
    AbstractValidator<T>? validator = null, bool keepEntityForModification = false,
    IForeignKeyCacheService? foreignKeyCacheService = null, SearchViewModel<T>? searchViewModel = null)
    : EntityViewModel<T, int>(repository, idSelector, validator, keepEntityForModification,
	    foreignKeyCacheService, searchViewModel)
    where T : BindableBase, IPKable<int>, new();
