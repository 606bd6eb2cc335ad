using System.Collections.Concurrent;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using DalvoNo.Core.Abstractions;

namespace DalvoNo.Core.ForeignKeys;

/// <summary>
/// Реализация сервиса кэширования иностранных ключей.
/// Предоставляет методы для получения кешированных списков сущностей в формате ForeignKeyEntity,
/// а также механизмы инвалидации кэша по сигналам об изменениях.
/// </summary>
public class ForeignKeyCacheService : IForeignKeyCacheService
{
    // Поле для хранения экземпляра памяти кэша
    private readonly IMemoryCache _memoryCache;
    // Функция-фабрика для создания контекста базы данных
    private readonly Func<DbContext> _dbContextFactory;
    // Менеджер сигналов для управления инвалидацией кэша
    private readonly ICacheSignalManager _cacheSignalManager;
    // Коллекция семафоров для обеспечения потокобезопасности при работе с кэшем
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _cacheLocks = new();

    /// <summary>
    /// Конструктор класса ForeignKeyCacheService.
    /// </summary>
    /// <param name="memoryCache">Экземпляр памяти кэша</param>
    /// <param name="dbContextFactory">Фабрика контекста базы данных</param>
    /// <param name="cacheSignalManager">Менеджер сигналов кэша</param>
    public ForeignKeyCacheService(
        IMemoryCache memoryCache,
        Func<DbContext> dbContextFactory,
        ICacheSignalManager cacheSignalManager)
    {
        _memoryCache = memoryCache;
        _dbContextFactory = dbContextFactory;
        _cacheSignalManager = cacheSignalManager;
    }

    /// <summary>
    /// Вспомогательный метод для получения названия ключа кэша на основе типа сущности
    /// </summary>
    /// <param name="entityType">Тип сущности</param>
    /// <returns>Строка, представляющая ключ кэша</returns>
    private string GetCacheKey(Type entityType)
    {
        // This string is the signal key that ties cache entries to invalidation. The list methods
        // register it for the source entity type, and Invalidate signals it. GetByIdsAsync
        // registers it for TForeignKeyEntity instead, so only a signal for that same type clears
        // those entries.
        return entityType.FullName ?? entityType.Name;
    }

    /// <summary>
    /// Настраивает параметры записи в кэше, включая срок действия и токены истечения
    /// </summary>
    /// <param name="entry">Запись кэша для настройки</param>
    /// <param name="cacheKey">Ключ кэша, для которого создается токен истечения</param>
    /// <param name="cacheOptions">Опции записи кэша</param>
    private void ConfigureCacheEntry(
        ICacheEntry entry,
        string cacheKey,
        MemoryCacheEntryOptions? cacheOptions)
    {
        // Добавляем токен истечения, связанный с сигналом изменения
        entry.AddExpirationToken(_cacheSignalManager.GetChangeToken(cacheKey));

        // Устанавливаем параметры записи в кэше
        if (cacheOptions is not null)
        {
            // The change token is added before the caller's options are applied, so a signal for
            // the type can still evict the entry whatever expiry the caller chose.
            entry.SetOptions(cacheOptions);
        }
        else
        {
            // These defaults apply only when the caller passes no options. An entry that goes
            // unread for 30 minutes expires.
            entry.SetSlidingExpiration(TimeSpan.FromMinutes(30));
            // The absolute limit caps the entry's life no matter how often it is read. For
            // example, an entry read every 10 minutes is still dropped 4 hours after it was
            // created.
            entry.SetAbsoluteExpiration(TimeSpan.FromHours(4));
        }
    }

    #region  GetLookupListAsync
    
    /// <summary>
    /// Возвращает кешированный список сущностей, приведённых к ForeignKeyEntity.
    /// Ключ кэша формируется из полного имени типа сущности и строкового представления выражения и метода queryCustomizer.
    /// При истечении срока жизни кэша сущности загружаются из модифицированного IQueryable с проекцией, где для каждого элемента создаётся объект:
    /// <code>
    /// new ForeignKeyEntity
    /// {
    ///     Id = x.Id,
    ///     Value = valuePropertySelector(x)
    /// }
    /// </code>
    /// </summary>
    public Task<IReadOnlyList<ForeignKeyEntity>> GetLookupListAsync<TSourceEntity>(
        Expression<Func<TSourceEntity, string>> valuePropertySelector,
        Func<IQueryable<TSourceEntity>, IQueryable<TSourceEntity>>? queryCustomizer = null,
        MemoryCacheEntryOptions? cacheOptions = null)
        where TSourceEntity : class, IPKable<int>
    {
        // The "_All" suffix keeps the unfiltered list in its own entry, separate from the
        // "_Active" one. Both lists still register the same type signal key, so one Invalidate
        // call drops both.
        return GetLookupListAsync(valuePropertySelector, queryCustomizer, predicateExpression: null, cacheKeySuffix: "_All", cacheOptions: cacheOptions);
    }
    /// <summary>
    /// Возвращает кешированный список сущностей с фильтрацией в root-выборке и маппингом в ForeignKeyEntity.
    /// </summary>
    /// <typeparam name="TSourceEntity">Тип сущности</typeparam>
    /// <param name="valuePropertySelector">Выражение, возвращающее строковое представление сущности</param>
    /// <param name="queryCustomizer">Функция для настройки IQueryable</param>
    /// <param name="cacheOptions">Опции кэширования</param>
    /// <returns>Задача, результатом которой является список ForeignKeyEntity</returns>
    public Task<IReadOnlyList<ForeignKeyEntity>> GetActiveLookupListAsync<TSourceEntity>(
        Expression<Func<TSourceEntity, string>> valuePropertySelector,
        Func<IQueryable<TSourceEntity>, IQueryable<TSourceEntity>>? queryCustomizer = null,
        MemoryCacheEntryOptions? cacheOptions = null)
        where TSourceEntity : class, IPKable<int>, IActivable
    {
        var activeEntitiesPredicateExpression = CreateActivePredicateExpression<TSourceEntity>();
        // The predicate is rebuilt on every call but is not part of the cache key. Only the
        // "_Active" suffix separates this result from the unfiltered list.
        return GetLookupListAsync(valuePropertySelector, queryCustomizer, activeEntitiesPredicateExpression, cacheKeySuffix: "_Active", cacheOptions: cacheOptions);
    }
    /// <summary>
    /// Возвращает кешированный список сущностей с фильтрацией в root-выборке и маппингом в ForeignKeyEntity.
    /// </summary>
    /// <typeparam name="TSourceEntity">Тип сущности</typeparam>
    /// <param name="valuePropertySelector">Выражение, возвращающее строковое представление сущности</param>
    /// <param name="queryCustomizer">Опциональная функция для модификации запроса IQueryable</param>
    /// <param name="predicateExpression">Выражение, определяющее условие фильтрации сущностей</param>
    /// <param name="cacheKeySuffix">Суффикс ключа кэша, различающий варианты выборки</param>
    /// <param name="cacheOptions">Опции кэширования</param>
    /// <returns>Задача, результатом которой является список ForeignKeyEntity</returns>
    private async Task<IReadOnlyList<ForeignKeyEntity>> GetLookupListAsync<TSourceEntity>(
        Expression<Func<TSourceEntity, string>> valuePropertySelector,
        Func<IQueryable<TSourceEntity>, IQueryable<TSourceEntity>>? queryCustomizer, 
        Expression<Func<TSourceEntity, bool>>? predicateExpression, 
        string cacheKeySuffix,
        MemoryCacheEntryOptions? cacheOptions)
        where TSourceEntity : class, IPKable<int>
    {
        // Формируем ключ на основе типа, выражения, суффикса и метода queryCustomizer: списки с разными
        // queryCustomizer кешируются отдельно, а один queryCustomizer с разными захваченными
        // значениями делит одну запись, как и селекторы.
        string cacheKey = $"GetLookupList_{typeof(TSourceEntity).FullName}_{valuePropertySelector}{cacheKeySuffix}_{queryCustomizer?.Method.DeclaringType}.{queryCustomizer?.Method.Name}";
        // Формируем значение ключа кэша (чтобы была возможность инвалидировать этот кэш отдельно/по сигналам об изменениях)
        var cachePropToken = GetCacheKey(typeof(TSourceEntity));
        // Используем кеш или добавляем значение с истечением срока действия
        return await GetOrCreateCachedAsync<IReadOnlyList<ForeignKeyEntity>>(
            cacheKey,
            async entry =>
            {
                // Настраиваем запись кэша
                ConfigureCacheEntry(entry, cachePropToken, cacheOptions);
                // Подготавливаем контекст для работы с данными
                using var _dbContext = _dbContextFactory();
                // Формируем запрос
                var query = _dbContext.Set<TSourceEntity>().AsNoTracking();
                // Применяем условие фильтрации
                if (predicateExpression is not null)
                    query = query.Where(predicateExpression);
                // Модификациями задаём условия фильтрации
                if (queryCustomizer is not null)
                    query = queryCustomizer(query);
                // Формируем проекцию с типом ForeignKeyEntity
                var lookupSelector = CreateLookupEntityExpressionProjection(valuePropertySelector);
                // Выполняем проекцию
                var modifiedQuery = query.Select(lookupSelector);
                // Асинхронно выполняем выборку и возвращаем результат
                return await modifiedQuery.ToListAsync();
            });
    }
    /// <summary>
    /// Формирует проекцию с типом ForeignKeyEntity на основе свойств исходных сущностей
    /// </summary>
    /// <typeparam name="TSourceEntity"></typeparam>
    /// <param name="valuePropertySelector"></param>
    /// <returns></returns>
    private Expression<Func<TSourceEntity, ForeignKeyEntity>> CreateLookupEntityExpressionProjection<TSourceEntity>(
        Expression<Func<TSourceEntity, string>> valuePropertySelector)
        where TSourceEntity : class, IPKable<int>
    {
        // One shared parameter is used for both bindings. The Id access and the value body must
        // refer to the same parameter for the lambda to be valid and translatable.
        var parameter = Expression.Parameter(typeof(TSourceEntity), "x");
        var idExpression = Expression.Property(parameter, nameof(IPKable.Id));
        // The selector's own parameter is swapped for the shared one. Embedding its body unchanged
        // would leave an unbound parameter in the projection.
        var replacedValueExpression = ReplaceParameter(valuePropertySelector, parameter);
        string idPropName = nameof(ForeignKeyEntity.Id);
        string valuePropName = nameof(ForeignKeyEntity.Value);
        // The result is a member-init expression rather than a compiled delegate, so Entity
        // Framework can translate it into a SELECT of only the Id and value columns.
        var lookupSelector = Expression.Lambda<Func<TSourceEntity, ForeignKeyEntity>>(
            Expression.MemberInit(
                Expression.New(typeof(ForeignKeyEntity)),
                Expression.Bind(typeof(ForeignKeyEntity).GetProperty(idPropName)!, idExpression),
                Expression.Bind(typeof(ForeignKeyEntity).GetProperty(valuePropName)!, replacedValueExpression)),
            parameter);

        return lookupSelector;
    }
    /// <summary>
    /// Формирует проекцию с типом ForeignKeyEntity с заданным типом ключа на основе свойств исходных сущностей
    /// </summary>
    /// <typeparam name="TSourceEntity"></typeparam>
    /// <param name="valuePropertySelector"></param>
    /// <returns></returns>
    private Expression<Func<TSourceEntity, ForeignKeyEntity<TKey>>> CreateLookupEntityExpressionProjection<TSourceEntity, TKey>(
        Expression<Func<TSourceEntity, string>> valuePropertySelector)
        where TSourceEntity : class, IPKable<TKey>
    {
        var parameter = Expression.Parameter(typeof(TSourceEntity), "x");
        // The property is looked up by the name "Id" on the entity type, so the entity must expose
        // a property of that name whose type is assignable to TKey.
        var idExpression = Expression.Property(parameter, nameof(IPKable.Id));
        var replacedValueExpression = ReplaceParameter(valuePropertySelector, parameter);
        string idPropName = nameof(ForeignKeyEntity.Id);
        string valuePropName = nameof(ForeignKeyEntity.Value);
        // The ! after GetProperty assumes ForeignKeyEntity<TKey> has Id and Value properties.
        // Without them, Bind receives null and throws while the expression is built.
        var lookupSelector = Expression.Lambda<Func<TSourceEntity, ForeignKeyEntity<TKey>>>(
            Expression.MemberInit(
                Expression.New(typeof(ForeignKeyEntity<TKey>)),
                Expression.Bind(typeof(ForeignKeyEntity<TKey>).GetProperty(idPropName)!, idExpression),
                Expression.Bind(typeof(ForeignKeyEntity<TKey>).GetProperty(valuePropName)!, replacedValueExpression)),
            parameter);

        return lookupSelector;
    }
    #endregion
    #region  GetLookupListAsync<TSourceEntity, TKey>
    /// <summary>
    /// Возвращает кешированный список сущностей, приведённых к ForeignKeyEntity, с заданным типом первичного ключа.
    /// </summary>
    public Task<IReadOnlyList<ForeignKeyEntity<TKey>>> GetLookupListAsync<TSourceEntity, TKey>(
        Expression<Func<TSourceEntity, string>> valuePropertySelector,
        Func<IQueryable<TSourceEntity>, IQueryable<TSourceEntity>>? queryCustomizer = null,
        MemoryCacheEntryOptions? cacheOptions = null)
        where TSourceEntity : class, IPKable<TKey>
    {
        // The "_All" suffix parallels the non-generic overload. The key type name added in the
        // private method stops this entry from clashing with it.
        return GetLookupListAsync<TSourceEntity, TKey>(valuePropertySelector, queryCustomizer, predicateExpression: null, cacheKeySuffix: "_All", cacheOptions: cacheOptions);
    }
    /// <summary>
    /// Возвращает кешированный список сущностей с фильтрацией в root-выборке и маппингом в ForeignKeyEntity.
    /// </summary>
    /// <typeparam name="TSourceEntity">Тип сущности</typeparam>
    /// <param name="valuePropertySelector">Выражение, возвращающее строковое представление сущности</param>
    /// <param name="queryCustomizer">Функция для настройки IQueryable</param>
    /// <param name="cacheOptions">Опции кэширования</param>
    /// <returns>Задача, результатом которой является список ForeignKeyEntity</returns>
    public Task<IReadOnlyList<ForeignKeyEntity<TKey>>> GetActiveLookupListAsync<TSourceEntity, TKey>(
        Expression<Func<TSourceEntity, string>> valuePropertySelector,
        Func<IQueryable<TSourceEntity>, IQueryable<TSourceEntity>>? queryCustomizer = null,
        MemoryCacheEntryOptions? cacheOptions = null)
        where TSourceEntity : class, IPKable<TKey>, IActivable
    {
        var activeEntitiesPredicateExpression = CreateActivePredicateExpression<TSourceEntity>();
        // The active filter is applied before queryCustomizer runs, so a customizer can narrow the
        // active set further but cannot bring inactive rows back.
        return GetLookupListAsync<TSourceEntity, TKey>(valuePropertySelector, queryCustomizer, activeEntitiesPredicateExpression, cacheKeySuffix: "_Active", cacheOptions: cacheOptions);
    }
    /// <summary>
    /// Возвращает кешированный список сущностей с фильтрацией в root-выборке и маппингом в ForeignKeyEntity.
    /// </summary>
    /// <typeparam name="TSourceEntity">Тип сущности</typeparam>
    /// <param name="valuePropertySelector">Выражение, возвращающее строковое представление сущности</param>
    /// <param name="queryCustomizer">Опциональная функция для модификации запроса IQueryable</param>
    /// <param name="predicateExpression">Выражение, определяющее условие фильтрации сущностей</param>
    /// <param name="cacheKeySuffix">Суффикс ключа кэша, различающий варианты выборки</param>
    /// <param name="cacheOptions">Опции кэширования</param>
    /// <returns>Задача, результатом которой является список ForeignKeyEntity</returns>
    private async Task<IReadOnlyList<ForeignKeyEntity<TKey>>> GetLookupListAsync<TSourceEntity, TKey>(
        Expression<Func<TSourceEntity, string>> valuePropertySelector,
        Func<IQueryable<TSourceEntity>, IQueryable<TSourceEntity>>? queryCustomizer, 
        Expression<Func<TSourceEntity, bool>>? predicateExpression, 
        string cacheKeySuffix,
        MemoryCacheEntryOptions? cacheOptions)
        where TSourceEntity : class, IPKable<TKey>
    {
        // The key combines the key type name, the entity's full name, the selector's printed text,
        // the suffix and the queryCustomizer's method. Including the key type means lists of the
        // same entity with different TKey types are cached separately, and the method keeps lists
        // shaped by different customizers apart. Selectors that print to the same text, or one
        // customizer, share one entry even if they capture different values.
        string cacheKey = $"GetLookupList_{typeof(TKey).Name}_{typeof(TSourceEntity).FullName}_{valuePropertySelector}{cacheKeySuffix}_{queryCustomizer?.Method.DeclaringType}.{queryCustomizer?.Method.Name}"; // Формируем ключ
        // Формируем значение ключа кэша (чтобы была возможность инвалидировать этот кэш отдельно/по сигналам об изменениях)
        var cachePropToken = GetCacheKey(typeof(TSourceEntity));
        // Используем кеш или добавляем значение с истечением срока действия
        return await GetOrCreateCachedAsync<IReadOnlyList<ForeignKeyEntity<TKey>>>(
            cacheKey,
            async entry =>
            {
                // Настраиваем запись кэша
                ConfigureCacheEntry(entry, cachePropToken, cacheOptions);
                // Подготавливаем контекст для работы с данными
                using var _dbContext = _dbContextFactory();
                // Формируем запрос
                var query = _dbContext.Set<TSourceEntity>().AsNoTracking();
                // Применяем условие фильтрации
                if (predicateExpression is not null)
                    query = query.Where(predicateExpression);
                // Модификациями задаём условия фильтрации
                if (queryCustomizer is not null)
                    query = queryCustomizer(query);
                // Формируем проекцию с типом ForeignKeyEntity
                var lookupSelector = CreateLookupEntityExpressionProjection<TSourceEntity, TKey>(valuePropertySelector);
                // Выполняем проекцию
                var modifiedQuery = query.Select(lookupSelector);
                // Асинхронно выполняем выборку и возвращаем результат
                return await modifiedQuery.ToListAsync();
            });
    }
    #endregion
    /// <summary>
    /// Возвращает кэшированный результат выполнения пользовательской функции с заданным ключом
    /// </summary>
    private async Task<T> GetOrCreateCachedAsync<T>(
        string cacheKey, 
        Func<ICacheEntry, Task<T>> updatingValueFunc)
    {
        // Проверяем наличие значения в кэше
        if (_memoryCache.TryGetValue(cacheKey, out T cachedResult))
            return cachedResult;
        // Получаем семафор для данного кэша
        var semaphore = _cacheLocks.GetOrAdd(cacheKey, _ => new SemaphoreSlim(1, 1));

        // В случае если несколько потоков пришли за ответом возвращаем его  
        await semaphore.WaitAsync();
        // The cache is checked again after the wait because an earlier holder of the semaphore may
        // have filled the entry. Without this check, every queued caller would run the database
        // query again.
        try
        {
            // Проверяем наличие значения в кэше
            if (_memoryCache.TryGetValue(cacheKey, out cachedResult))
                return cachedResult;

            // Используем кеш или добавляем значение с истечением срока действия
            return await _memoryCache.GetOrCreateAsync(cacheKey, updatingValueFunc);
        }
        finally
        {
            // The release is in finally so a failed query does not leave the semaphore held. If it
            // stayed held, later callers for this key would wait forever.
            semaphore.Release();
        }
    }
    /// <summary>
    /// Создает выражение фильтрации активных сущностей
    /// Формирует lambda-выражение, проверяющее свойство "IsActive" равно true
    /// </summary>
    /// <typeparam name="TSourceEntity">Тип сущности, реализующей интерфейс IActivable</typeparam>
    /// <returns>Выражение-предикат для фильтрации активных сущностей</returns>
    private static Expression<Func<TSourceEntity, bool>> CreateActivePredicateExpression<TSourceEntity>()
            where TSourceEntity : class, IActivable
    {
        // The parameter is named "x" only for readability of the expression text.
        var parameter = Expression.Parameter(typeof(TSourceEntity), "x");
        var memberExpression = Expression.Property(parameter, nameof(IActivable.Actif)); // Получаем свойство IsActive
        
        // IsActive is a bool, so the property access itself serves as the predicate body. This
        // translates to a plain filter on that column with no comparison to true.
        return Expression.Lambda<Func<TSourceEntity, bool>>(memberExpression, parameter);
    }
    /// <summary>
    /// Возвращает сущность по первичному ключу в формате ForeignKeyEntity
    /// </summary>
    public async Task<ForeignKeyEntity?> GetLookupItemAsync<TSourceEntity>(
        Expression<Func<TSourceEntity, string>> valuePropertySelector,
        int pk)
        where TSourceEntity : class, IPKable<int>
    {
        // Lookups by id are not cached. Each call opens its own context and queries the database
        // directly.
        using var _dbContext = _dbContextFactory();
        var query = _dbContext.Set<TSourceEntity>().AsNoTracking();
        var lookupSelector = CreateLookupEntityExpressionProjection(valuePropertySelector);
        // FirstOrDefaultAsync returns null when no row has this id.
        return await query.Where(x => x.Id == pk).Select(lookupSelector).FirstOrDefaultAsync();
    }
    /// <summary>
    /// Возвращает сущность по первичному ключу заданного типа в формате ForeignKeyEntity
    /// </summary>
    public async Task<ForeignKeyEntity<TKey>?> GetLookupItemAsync<TSourceEntity, TKey>(
        Expression<Func<TSourceEntity, string>> valuePropertySelector,
        TKey pk)
        where TSourceEntity : class, IPKable<TKey>
    {
        using var _dbContext = _dbContextFactory();
        var query = _dbContext.Set<TSourceEntity>().AsNoTracking();
        var lookupSelector = CreateLookupEntityExpressionProjection<TSourceEntity, TKey>(valuePropertySelector);
        // Equals is used because == cannot be applied to an unconstrained TKey. The ! only
        // silences the nullable warning on Id.
        return await query.Where(x => x.Id!.Equals(pk)).Select(lookupSelector).FirstOrDefaultAsync();
    }
    /// <summary>
    /// Возвращает кешированный список сущностей типа TForeignKeyEntity.
    /// При истечении срока жизни кэша сущности загружаются из модифицированного IQueryable.
    /// </summary>
    /// <typeparam name="TForeignKeyEntity"></typeparam>
    /// <param name="queryCustomizer">Настройки запроса с целью его расширения либо фильтрации</param>
    ///  <param name="cacheOptions">Настройки кэширования</param>
    /// <returns>Список сущностей</returns>
    public async Task<IReadOnlyList<TForeignKeyEntity>> GetLookupListAsync<TForeignKeyEntity>(
        Func<IQueryable<TForeignKeyEntity>, IQueryable<TForeignKeyEntity>>? queryCustomizer = null, 
        MemoryCacheEntryOptions? cacheOptions = null) 
        where TForeignKeyEntity : ForeignKeyEntity
    {
        // Параметризованный кэш; метод queryCustomizer разделяет по-разному отфильтрованные списки
        string cacheKey = "GetByIdsAsync" + typeof(TForeignKeyEntity).FullName + $"_{queryCustomizer?.Method.DeclaringType}.{queryCustomizer?.Method.Name}";
        // Ключ (для провеки выборки/ключей по переданному типу TForeignKeyEntity)
        string valueCacheKey = GetCacheKey(typeof(TForeignKeyEntity));
        // Используем кеш или добавляем значение с истечением срока действия
        return await GetOrCreateCachedAsync<IReadOnlyList<TForeignKeyEntity>>(
            cacheKey,
            async entry =>
            {
                // Настраиваем запись кэша
                ConfigureCacheEntry(entry, valueCacheKey, cacheOptions);
                // Подготавливаем контекст для работы с данными
                using var _dbContext = _dbContextFactory();
                // TForeignKeyEntity itself must be a mapped entity set in the context, because the
                // query reads it directly rather than projecting from a source entity.
                IQueryable<TForeignKeyEntity> query = _dbContext.Set<TForeignKeyEntity>().AsNoTracking();
                // Настраиваем фильтры/параметры запросов
                if (queryCustomizer is not null)
                    query = queryCustomizer(query);
                // Неоходимо убедиться, что вернётся по одному объекту на Id
                return await query.Distinct().ToListAsync();
            });
        
    }
    /// <summary>
    /// Вспомогательный метод для замены параметров выражений.
    /// Используется для подмены параметра в выражении valuePropertySelector
    /// при построении итогового выражения для создания объекта ForeignKeyEntity.
    /// </summary>
    /// <param name="exp">Исходное выражение</param>
    /// <param name="newParam">Новый параметр</param>
    /// <returns>Новое выражение с подставленным параметром</returns>
    private Expression ReplaceParameter<TSourceEntity>(Expression<Func<TSourceEntity, string>> exp, ParameterExpression newParam)
    {
        // Only the first parameter is replaced, since the selector takes exactly one entity
        // argument.
        return new ParameterReplacer(exp.Parameters[0], newParam).Visit(exp.Body);
    }
    /// <summary>
    /// Вспомогательный класс для замены одного параметра выражения на другой
    /// Определяет логику замены параметра выражения.
    /// </summary>
    private class ParameterReplacer : ExpressionVisitor
    {
        private readonly ParameterExpression _oldParam;
        private readonly ParameterExpression _newParam;

        public ParameterReplacer(ParameterExpression oldParam, ParameterExpression newParam)
        {
            _oldParam = oldParam;
            _newParam = newParam;
        }

        protected override Expression VisitParameter(ParameterExpression node)
        {
            // Any parameter other than the old one is left untouched, so nested lambdas inside the
            // selector keep their own parameters.
            return node == _oldParam ? _newParam : base.VisitParameter(node);
        }
    }
    /// <summary>
    /// Инвалидация кэша для указанного типа сущности по его наименованию
    /// </summary>
    /// <typeparam name="TSourceEntity">Тип сущности, для которой необходимо инвалидировать кэш</typeparam>
    public void Invalidate<TSourceEntity>()
    {
        // This is the generic form and resolves to the same signal key as the Type overload.
        this.Invalidate(typeof(TSourceEntity));
    }
    /// <summary>
    /// Инвалидация кэша для указанного типа сущности по его наименованию
    /// </summary> 
    public void Invalidate(Type sourceEntityType)
    {
        // A null type is rejected here because GetCacheKey would otherwise fail with a less clear
        // NullReferenceException.
        if (sourceEntityType == null)
            throw new ArgumentNullException(nameof(sourceEntityType));

        // Signalling the type's key fires the change token on every entry registered with it: all
        // and active lists, for every selector and every key type of that entity.
        _cacheSignalManager.SignalChange(GetCacheKey(sourceEntityType));
    }
}
