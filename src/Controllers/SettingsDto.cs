/*
 * Groups three nullable settings values: two folder paths and an API key.
 */
namespace DocImageSort.Api.Controllers;

public record SettingsDto(string? DropFolderPath, string? FilesFolderPath, string? AnthropicApiKey);
