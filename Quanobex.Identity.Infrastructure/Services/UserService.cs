/*
 * Serves user data for the identity module: paged user lists, registration, lookup lists of names,
 * and per-user location assignments. The paged list uses raw ADO.NET commands on the DbContext's
 * own connection. It first runs a count query and then a paged data query, both built from one
 * shared SQL fragment and one parameter set. Registration, lookups and location updates go through
 * Entity Framework on the same context. Registration publishes an integration event after the new
 * user is saved.
 */
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Quanobex.Identity.Application.DTOs;
using Quanobex.Identity.Application.Interfaces;
using Quanobex.Identity.Core.Entities;
using Quanobex.Identity.Infrastructure.Data;
using Quanobex.Shared.Application.DTOs;
using Quanobex.Shared.Kernel.Events;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace Quanobex.Identity.Infrastructure.Services
{
    public class UserService : IUserService
    {
        /// <summary>
        /// The paged list borrows this context's connection, and the other methods query through
        /// the context itself.
        /// </summary>
        private readonly IdentityDbContext _dbContext;
        private readonly IEventPublisher _eventPublisher;
        private readonly ILogger<UserService> _logger;

        public UserService(IdentityDbContext dbContext, IEventPublisher eventPublisher, ILogger<UserService> logger)
        {
            _dbContext = dbContext;
            _eventPublisher = eventPublisher;
            _logger = logger;
        }

        /// <summary>
        /// Returns one page of users plus the total number of rows that match the filter, so
        /// callers can work out how many pages there are.
        /// </summary>
        public async Task<PagedResultDto<UserDto>> GetAllUsersAsync(UserFilterDto filter)
        {
            var parameters = new Dictionary<string, object>();
            var whereClauses = new List<string>();

            // Both queries wrap this SELECT and alias it as Base, which is why every filter clause
            // refers to Base.Id, Base.Username and so on. ISNULL turns missing names into empty
            // strings before any filter or sort runs.
            string baseSelect = @"
            SELECT 
                Id,
                ISNULL(Username, '') AS Username,
                ISNULL(DisplayName, '') AS DisplayName
            FROM [Identity].[AppUsers]
        ";

            // 🔥 ساخت شرط‌های پویا بر روی ستون‌های واقعی به جای نام مجازی
            if (filter.Id > 0) { whereClauses.Add("Base.Id = @Id"); parameters.Add("@Id", filter.Id); }
            // Matches on a substring: a filter of "ali" becomes the parameter "%ali%". The user's
            // text is always passed as a parameter and never spliced into the SQL.
            if (!string.IsNullOrWhiteSpace(filter.Username)) { whereClauses.Add("Base.Username LIKE @Username"); parameters.Add("@Username", "%" + filter.Username + "%"); }
            if (!string.IsNullOrWhiteSpace(filter.DisplayName)) { whereClauses.Add("Base.DisplayName LIKE @DisplayName"); parameters.Add("@DisplayName", "%" + filter.DisplayName + "%"); }

            // With no filters the string stays empty, so both queries return every row.
            string whereString = whereClauses.Any() ? " WHERE " + string.Join(" AND ", whereClauses) : "";

            // Only these known column names can reach the ORDER BY text. A null SortBy, or any
            // value not listed, falls back to sorting by Id.
            string sortColumn = filter.SortBy?.ToLower() switch
            {
                "id" => "Id",
                "username" => "Username",
                "displayname" => "DisplayName",
                _ => "Id"
            };
            string sortDir = filter.SortDescending ? "DESC" : "ASC";
            string orderString = $" ORDER BY {sortColumn} {sortDir} ";

            int totalCount = 0;
            // Runs before @Skip and @SkipPlusTake are added, so this command receives only the
            // filter parameters.
            string countSql = "SELECT COUNT(*) FROM (" + baseSelect + ") AS Base " + whereString;

            var connection = _dbContext.Database.GetDbConnection();
            // Remembers whether this method opened the connection, so that the finally block
            // closes it only in that case.
            var wasClosed = connection.State == ConnectionState.Closed;
            if (wasClosed) await connection.OpenAsync();

            try
            {
                using (var cmdCount = connection.CreateCommand())
                {
                    cmdCount.CommandText = countSql;
                    // Builds new SqlParameter objects for each command, because one parameter
                    // instance cannot sit in two commands' collections.
                    cmdCount.Parameters.AddRange(parameters.Select(kvp => new SqlParameter(kvp.Key, kvp.Value ?? DBNull.Value)).ToArray());
                    totalCount = Convert.ToInt32(await cmdCount.ExecuteScalarAsync());
                }

                // A page or page size of zero or less becomes 1 or 100. For example, page 3 with
                // size 20 gives offset 40, and the query returns rows 41 to 60.
                int page = filter.Page > 0 ? filter.Page : 1;
                int pageSize = filter.PageSize > 0 ? filter.PageSize : 100;
                int offset = (page - 1) * pageSize;

                // Written by indexer, so the keys are added to the same dictionary the filters
                // used. The data command therefore gets both sets of parameters.
                parameters["@Skip"] = offset;
                parameters["@SkipPlusTake"] = offset + pageSize;

                // ROW_NUMBER applies the chosen sort, and the outer WHERE keeps only the numbered
                // rows that fall inside the requested window.
                string dataSql = $@"
                WITH BaseQuery AS ({baseSelect}),
                     FilteredQuery AS (SELECT * FROM BaseQuery AS Base {whereString}),
                     PagedQuery AS (
                         SELECT *, ROW_NUMBER() OVER({orderString}) AS RowNum 
                         FROM FilteredQuery
                     )
                SELECT 
                    Id, 
                    Username, 
                    DisplayName 
                FROM PagedQuery 
                WHERE RowNum > @Skip AND RowNum <= @SkipPlusTake
            ";

                var pagedData = new List<UserDto>();
                using (var cmdData = connection.CreateCommand())
                {
                    cmdData.CommandText = dataSql;
                    cmdData.Parameters.AddRange(parameters.Select(kvp => new SqlParameter(kvp.Key, kvp.Value ?? DBNull.Value)).ToArray());

                    using (var reader = await cmdData.ExecuteReaderAsync())
                    {
                        while (await reader.ReadAsync())
                        {
                            pagedData.Add(new UserDto
                            {
                                Id = reader.GetInt32(reader.GetOrdinal("Id")),
                                Username = reader.IsDBNull(reader.GetOrdinal("Username")) ? "" : reader.GetString(reader.GetOrdinal("Username")),
                                DisplayName = reader.IsDBNull(reader.GetOrdinal("DisplayName")) ? "" : reader.GetString(reader.GetOrdinal("DisplayName"))
                            });
                        }
                    }
                }

                return new PagedResultDto<UserDto>
                {
                    Data = pagedData,
                    TotalCount = totalCount,
                    Page = page,
                    PageSize = pageSize
                };
            }
            catch (Exception ex)
            {
                // The error is logged here and then rethrown unchanged, so callers still see the
                // original exception.
                _logger.LogError(ex, "خطا در دریافت لیست کاربران با ADO.NET");
                throw;
            }
            finally
            {
                if (wasClosed) await connection.CloseAsync();
            }
        }

        /// <summary>
        /// Returns true on success. A taken username, or any failure while saving or publishing, is
        /// raised as an exception instead.
        /// </summary>
        public async Task<bool> RegisterNewUserAsync(RegisterRequest request)
        {
            _logger.LogInformation("درخواست ثبت کاربر جدید: {Username}", request.Username);

            // Runs outside the try block, so the duplicate-username exception below is not logged
            // a second time by the catch.
            var exists = await _dbContext.AppUsers.AnyAsync(u => u.Username == request.Username);
            if (exists)
            {
                _logger.LogWarning("ثبت کاربر جدید لغو شد: نام کاربری {Username} قبلاً استفاده شده است.", request.Username);
                throw new Exception("این نام کاربری قبلا ثبت شده است.");
            }

            try
            {
                // Only the BCrypt hash is stored. The plain password is never put on the entity.
                var hashedPassword = BCrypt.Net.BCrypt.HashPassword(request.Password);

                var newUser = new AppUser
                {
                    Username = request.Username,
                    DisplayName = request.DisplayName,
                    PasswordHash = hashedPassword,
                    CreatedAt = DateTime.UtcNow,
                    IsActive = true
                };

                // If no role named "User" exists, the user is still saved, just without any role.
                var userRole = await _dbContext.AppRoles.FirstOrDefaultAsync(r => r.Name == "User");
                if (userRole != null)
                {
                    newUser.UserRoles.Add(new AppUserRole { Role = userRole });
                }

                _dbContext.AppUsers.Add(newUser);
                // The Id used in the log message and the event is read only after this save.
                await _dbContext.SaveChangesAsync();

                _logger.LogInformation("کاربر جدید {Username} با شناسه {UserId} با موفقیت ثبت شد.", newUser.Username, newUser.Id);

                // 🔥 انتشار رویداد واسط ثبت کاربر جدید
                var integrationEvent = new UserRegisteredIntegrationEvent
                {
                    UserId = newUser.Id.ToString(),
                    Username = newUser.Username,
                    DisplayName = newUser.DisplayName
                };

                // Publishing happens after the save. If it throws, the user row is already stored
                // and the exception is rethrown.
                await _eventPublisher.PublishAsync(integrationEvent);
                _logger.LogDebug("رویداد UserRegisteredIntegrationEvent برای کاربر {UserId} منتشر شد.", newUser.Id);

                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "خطا در زمان ثبت نام کاربر جدید: {Username}", request.Username);
                throw;
            }
        }

        public async Task<List<string>> GetDistinctDisplayNamesAsync()
        {
            // Skips blank or whitespace-only names and returns each name once, sorted.
            // AsNoTracking keeps these read-only rows out of the context's change tracker.
            return await _dbContext.AppUsers.AsNoTracking()
                .Where(x => !string.IsNullOrWhiteSpace(x.DisplayName))
                .Select(x => x.DisplayName!)
                .Distinct()
                .OrderBy(x => x)
                .ToListAsync();
        }

        public async Task<List<string>> GetDistinctUsernamesAsync()
        {
            return await _dbContext.AppUsers.AsNoTracking()
                .Where(x => !string.IsNullOrWhiteSpace(x.Username))
                .Select(x => x.Username!)
                .Distinct()
                .OrderBy(x => x)
                .ToListAsync();
        }

        /// <summary>
        /// Returns an empty list when the user has no location rows.
        /// </summary>
        public async Task<List<int>> GetUserLocationIdsAsync(int userId)
        {
            return await _dbContext.AppUserLocations
                .Where(ul => ul.UserId == userId)
                .Select(ul => ul.LocationId)
                .ToListAsync();
        }

        /// <summary>
        /// Replaces the user's whole location set: every existing row is removed, then the given
        /// ids are added back.
        /// </summary>
        public async Task UpdateUserLocationsAsync(int userId, List<int> locationIds)
        {
            var existingLocations = await _dbContext.AppUserLocations
                .Where(ul => ul.UserId == userId)
                .ToListAsync();

            _dbContext.AppUserLocations.RemoveRange(existingLocations);

            // A null or empty list leaves the user with no locations at all. Duplicate ids in the
            // list are not filtered out.
            if (locationIds != null && locationIds.Any())
            {
                var newLocations = locationIds.Select(id => new AppUserLocation
                {
                    UserId = userId,
                    LocationId = id
                }).ToList();

                _dbContext.AppUserLocations.AddRange(newLocations);
            }

            // The removals and additions are both sent in this one SaveChangesAsync call.
            await _dbContext.SaveChangesAsync();
        }
    }
}
