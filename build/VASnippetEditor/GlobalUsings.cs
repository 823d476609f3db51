// WatermarkAdorner is built from 022_VaCodeInspections/src/TelvoVan.VaCodeInspections.Options.Controls/WatermarkAdorner.cs (see the csproj).
global using TelvoVan.VaCodeInspections.Options.Controls;
