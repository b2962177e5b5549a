/*
 * Holds one cheque record as a set of settable properties in a private class nested inside the
 * sync service. Most date values are kept as nullable strings, and CDate is a nullable DateTime.
 */
using Microsoft.EntityFrameworkCore;
using Quanobex.Trading.Application.Interfaces;
using Quanobex.Trading.Core.Entities;
using Quanobex.Trading.Infrastructure.Data;
using Quanobex.Trading.Application.DTOs;
using Quanobex.Shared.Kernel.Services;
using Microsoft.Extensions.DependencyInjection;
using Quanobex.Shared.Kernel.Domain;
using Quanobex.Shared.Application.DTOs;
using MySqlConnector;
using Dapper;

namespace Quanobex.Trading.Infrastructure.Services;

public partial class TradingSyncService : ITradingSyncService
{
    private partial class LegacySyncChequeDto
    {
        /// <summary>
        /// NoPerson is a non-nullable int, so it reads as 0 when never assigned.
        /// </summary>
        public int NoPerson { get; set; }
        public string? NamePerson { get; set; }
        /// <summary>
        /// Datec, Datecheck and DateVosol stay as text, so no date parsing or checking happens
        /// here.
        /// </summary>
        public string? Datec { get; set; }
        /// <summary>
        /// Bed and Bes are decimals that default to 0 rather than null.
        /// </summary>
        public decimal Bed { get; set; }
        public decimal Bes { get; set; }
        public string? CheckNo { get; set; }
        public string? TypeBank { get; set; }
        public string? NameBank { get; set; }
        public string? Datecheck { get; set; }
        public DateTime? CDate { get; set; }
        public string? Pass { get; set; }
        public string? TypePar { get; set; }
        /// <summary>
        /// KhCh and HesabNo also default to 0 when unset.
        /// </summary>
        public int KhCh { get; set; }
        public int HesabNo { get; set; }
        public string? DateVosol { get; set; }
        public string? Comment { get; set; }
    }
}
