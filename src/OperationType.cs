/*
 * Names the three kinds of media job: conversion, audio extraction, merging.
 */
namespace FLEXConvertor
{
    public enum OperationType
    {
        Convert,
        ExtractAudio,
        Merge
    }
}
