// 024's files name the mapper in its own Mappers namespace; the class is the one 017 builds (linked in the project file).
global using SFClientModelMapper = SharePointConnector.Mappers.SFClientModelMapper;
