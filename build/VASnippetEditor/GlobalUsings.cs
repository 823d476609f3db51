// WatermarkAdorner is built from 022_VaCodeInspections/src/VC/Code/Options/Controls/WatermarkAdorner.cs (see the csproj).
global using TelvoVan.VaCodeInspections.Options.Controls;
