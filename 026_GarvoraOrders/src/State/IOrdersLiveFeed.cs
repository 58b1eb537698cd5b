using System;
using System.Threading.Tasks;
using Garvora.Core.Net;

namespace Garvora.Orders.State;

/// <summary>Переход Ready в доставке.</summary>
public enum ReadyTransition { BecameReady, LeftReady }

/// <summary>Контракт канала уведомлений о заказах.</summary>
public interface IOrdersLiveFeed
{
    /// <summary>Текущее состояние.</summary>
    WsState State { get; }

    /// <summary>Сообщение получено.</summary>
    event Action<WsMessage>? MessageReceived;

    /// <summary>Состояние изменилось.</summary>
    event Action<WsState>? StateChanged;

    /// <summary>Подключиться.</summary>
    void Connect();

    /// <summary>Отключиться.</summary>
    Task DisconnectAsync();
}
