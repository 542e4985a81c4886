/*
 * Declares logging at four levels, each taking either a message or an object with an exception. It
 * also exposes the log's file name and compressed bytes.
 */
using System;
namespace EvtaNia.Services
{
    public interface ILogService
    {
        void Configure();
        void Error(object obj, Exception ex);
        void Error(string message);
        void Info(object obj, Exception ex);
        void Info(string message);
        void Warn(object obj, Exception ex);
        void Warn(string message);
        void Debug(object obj, Exception ex);
        void Debug(string message);

        string GetFileName();
        byte[] GetCompressed();
    }
}
