namespace LlamachantFramework.Module { }
