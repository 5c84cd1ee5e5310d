/*
 * Exposes authenticated HTTP endpoints to list, create, rename and activate or deactivate document
 * types stored through the injected database context. Each action runs inside a try block, so any
 * exception is logged and returned as a 500 with a fixed message. Create and update share one
 * request shape and the same checks: the name is required, trimmed and unique, and a blank format
 * becomes null. Every change records the caller's identity name, or "user" when it has none.
 */
using System.Security.Claims;
using DocImageSort.Api.Data;
using DocImageSort.Api.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace DocImageSort.Api.Controllers;

/// <summary>
/// Body for both create and update; Name is trimmed before it is stored and compared, and a
/// whitespace-only Format is saved as null.
/// </summary>
public record DocTypeRequest(string Name, string Format);

[ApiController]
[Route("api/[controller]")]
[Authorize]
public class DocTypesController : ControllerBase
{
    private readonly AppDbContext _db;
    private readonly ILogger<DocTypesController> _logger;

    public DocTypesController(AppDbContext db, ILogger<DocTypesController> logger)
    {
        _db     = db;
        _logger = logger;
    }

    [HttpGet]
    public async Task<IActionResult> GetDocTypes()
    {
        try
        {
            // Projecting to four fields means only Id, Name, Format and IsActive leave the server,
            // ordered alphabetically by name.
            var list = await _db.DocTypes
                .OrderBy(d => d.Name)
                .Select(d => new { d.Id, d.Name, d.Format, d.IsActive })
                .ToListAsync();

            _logger.LogInformation("DocTypes list loaded — {Count} types", list.Count);
            return Ok(list);
        }
        catch (Exception ex)
        {
            // The exception goes only to the log; the client sees a generic message with no
            // details.
            _logger.LogError(ex, "Failed to load doc types");
            return StatusCode(500, new { message = "Failed to load document types." });
        }
    }

    [HttpPost]
    public async Task<IActionResult> CreateDocType([FromBody] DocTypeRequest req)
    {
        try
        {
            // Runs before trimming, so a name of "   " gets a 400 rather than being saved as an
            // empty string.
            if (string.IsNullOrWhiteSpace(req.Name))
                return BadRequest(new { message = "Name is required." });

            var name = req.Name.Trim();

            // Compares the trimmed name, so " Invoice " conflicts with a stored "Invoice".
            var duplicate = await _db.DocTypes.AnyAsync(d => d.Name == name);
            if (duplicate)
                return Conflict(new { message = "A document type with that name already exists." });

            // The same value fills CreatedBy and UpdatedBy, so a new row starts as last updated by
            // its creator.
            var caller = User.Identity?.Name ?? "user";
            var dt = new DocType
            {
                Name      = name,
                Format    = string.IsNullOrWhiteSpace(req.Format) ? null : req.Format.Trim(),
                IsActive  = true,
                CreatedBy = caller,
                UpdatedBy = caller,
            };
            _db.DocTypes.Add(dt);
            // The response and log read dt.Id only after the save, once EF has written back any
            // store-generated key.
            await _db.SaveChangesAsync();

            _logger.LogInformation("User {User} created doc type {DocTypeId} ({Name})", caller, dt.Id, dt.Name);
            return StatusCode(StatusCodes.Status201Created, new { dt.Id, dt.Name, dt.Format, dt.IsActive });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to create doc type");
            return StatusCode(500, new { message = "Failed to create document type." });
        }
    }

    [HttpPatch("{id:int}")]
    public async Task<IActionResult> UpdateDocType(int id, [FromBody] DocTypeRequest req)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(req.Name))
                return BadRequest(new { message = "Name is required." });

            // FindAsync returns a tracked entity, so the property changes below are written by
            // SaveChangesAsync without calling Update.
            var dt = await _db.DocTypes.FindAsync(id);
            if (dt == null) return NotFound();

            var name = req.Name.Trim();
            // Excluding this row's own Id lets a request keep its current name without a 409.
            var duplicate = await _db.DocTypes.AnyAsync(d => d.Name == name && d.Id != id);
            if (duplicate)
                return Conflict(new { message = "A document type with that name already exists." });

            var caller = User.Identity?.Name ?? "user";
            dt.Name        = name;
            // Format is replaced on every update, so an omitted or blank Format clears the stored
            // one; IsActive is left as it is.
            dt.Format      = string.IsNullOrWhiteSpace(req.Format) ? null : req.Format.Trim();
            dt.UpdatedBy   = caller;
            dt.UpdatedDate = DateTime.UtcNow;
            await _db.SaveChangesAsync();

            _logger.LogInformation("User {User} updated doc type {DocTypeId} ({Name})", caller, id, dt.Name);
            return Ok(new { dt.Id, dt.Name, dt.Format, dt.IsActive });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to update doc type {DocTypeId}", id);
            return StatusCode(500, new { message = "Failed to update document type." });
        }
    }

    [HttpPatch("{id:int}/toggle-active")]
    public async Task<IActionResult> ToggleDocTypeActive(int id)
    {
        try
        {
            var dt = await _db.DocTypes.FindAsync(id);
            if (dt == null) return NotFound();

            // Calling this twice restores the original state; the response carries only the new
            // flag.
            dt.IsActive    = !dt.IsActive;
            dt.UpdatedBy   = User.Identity?.Name ?? "user";
            dt.UpdatedDate = DateTime.UtcNow;
            await _db.SaveChangesAsync();

            _logger.LogInformation("DocType {DocTypeId} IsActive set to {IsActive}", id, dt.IsActive);

            return Ok(new { isActive = dt.IsActive });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to toggle doc type {DocTypeId}", id);
            return StatusCode(500, new { message = "Failed to update document type." });
        }
    }
}
