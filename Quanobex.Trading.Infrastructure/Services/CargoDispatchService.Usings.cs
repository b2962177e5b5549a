using Microsoft.EntityFrameworkCore;
using Quanobex.Shared.Kernel.Events;
using Quanobex.Trading.Application.DTOs.Common;
using Quanobex.Trading.Application.DTOs.Dispatches;
using Quanobex.Trading.Application.Events;
using Quanobex.Trading.Application.Interfaces;
using Quanobex.Trading.Core.Entities;
using Quanobex.Trading.Core.Enums;
using Quanobex.Trading.Infrastructure.Data;

namespace Quanobex.Trading.Infrastructure.Services
{
    public partial class CargoDispatchService : ICargoDispatchService
    {

    }
}
