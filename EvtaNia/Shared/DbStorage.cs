/*
 * Gives callers short-lived, serialized access to the local LiteDB file prefs.db, plus helpers for
 * common collection operations. Each Use call takes a static lock, turns off
 * GlobalExceptionHandler, opens a fresh database, runs the caller's delegate and disposes the
 * database. A finally block restores the handler even when the delegate throws. The Select, Delete
 * and Upsert extension methods take the LiteDatabase passed to such a delegate and look up the
 * named collection anew on each call.
 */
using System;
using System.Linq.Expressions;
using EvtaNia.Shared.Handlers;
using LiteDB;

namespace EvtaNia.Shared
{
    /// <summary>
    ///     Облегченный доступ к локальному хранилищу
    /// </summary>
    static class DbStorage
    {
        // Путь по умолчанию к файлу c данными
        private const string ConnectionString = "prefs.db";

        /// <summary>
        /// Both Use overloads share this lock, so only one thread in the process has the file open
        /// at a time.
        /// </summary>
        private static readonly object _locker = new object();

        /// <summary>
        ///     Получить доступ к локальному хранилищу
        /// </summary>
        internal static LiteDatabase GetInstance()
            => new LiteDatabase(new ConnectionString(ConnectionString)
            {
                AutoRebuild = true,
                Connection = ConnectionType.Direct
            });

        /// <summary>
        ///     Использовать локальное хранилище
        /// </summary>
        public static void Use(Action<LiteDatabase> action)
        {
            lock (_locker)
            {
                // The flag is set before the database opens and cleared in finally, so exceptions
                // from opening or from the delegate still propagate to the caller and the flag is
                // reset either way.
                GlobalExceptionHandler.Disabled = true;

                try
                {
                    using (var db = GetInstance())
                        action.Invoke(db);
                }
                finally
                {
                    GlobalExceptionHandler.Disabled = false;
                }
            }
        }

        /// <summary>
        ///     Использовать локальное хранилище
        /// </summary>
        public static T Use<T>(Func<LiteDatabase, T> action)
        {
            T result = default;

            lock (_locker)
            {
                GlobalExceptionHandler.Disabled = true;

                try
                {
                    using (var db = GetInstance())
                        result = action.Invoke(db);
                }
                finally
                {
                    GlobalExceptionHandler.Disabled = false;
                }
            }

            return result;
        }

        /// <summary>
        ///     Выбрать первый элемент коллекции при условии
        /// </summary>
        public static T Select<T>(this LiteDatabase db, string entityName,
            Expression<Func<T, bool>> select)
        {
            var collection = db.GetCollection<T>(entityName);
            // FindOne returns the first match, or default (null for reference types) when nothing
            // matches.
            return collection.FindOne(select);
        }

        public static int Delete<T>(this LiteDatabase db, string entityName,
            Expression<Func<T, bool>> predicate)
        {
            var collection = db.GetCollection<T>(entityName);
            // Returns how many documents matched and were removed, which is 0 when none matched.
            return collection.DeleteMany(predicate);
        }

        /// <summary>
        ///     Обновить или добавить элемент коллекции при условии
        /// </summary>
        public static void Upsert<T>(this LiteDatabase db, string entityName,
            Expression<Func<T, bool>> select, Action<T> update, Action<T> insert)
            where T : new()
        {
            var collection = db.GetCollection<T>(entityName);
            var item = collection.FindOne(select);

            // With no match, a new T is filled by insert and stored. With a match, that one
            // document is changed in place by update and written back, so only the first matching
            // document is touched.
            if (item == null)
            {
                item = new T();

                insert.Invoke(item);

                collection.Insert(item);
            }
            else
            {
                update.Invoke(item);

                collection.Update(item);
            }
        }

        /// <summary>
        ///     Обновить или добавить элемент коллекции при условии
        /// </summary>
        public static void Upsert<T>(this LiteDatabase db, string entityName,
            Expression<Func<T, bool>> select, Action<T> upsert)
            where T : new()
            => Upsert(db, entityName, select, upsert, upsert);

        /// <summary>
        ///     Обновить или добавить элемент коллекции при условии
        /// </summary>
        public static void Upsert<T>(this LiteDatabase db, string entityName,
            T item)
        {
            var collection = db.GetCollection<T>(entityName);

            // Unlike the predicate overloads, this one leaves LiteDB to choose between insert and
            // update by the item's id.
            collection.Upsert(item);
        }
    }
}
