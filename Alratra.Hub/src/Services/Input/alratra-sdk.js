// The game-side half of the Hub's controller bridge (Alratra.Hub.Core.Input.InputProtocol).
// Injected into every game page by the Hub. Requests go to the Hub as JSON strings through the
// web view's message channel; the Hub's messages are handed to the page as events.
(function () {
  "use strict";
  if (window.Alratra || !(window.chrome && window.chrome.webview)) return;
  var channel = window.chrome.webview;
  var listeners = {};
  var pending = {};
  var nextId = 1;
  var state = { hello: null, devices: [], paused: false };

  function send(message) { channel.postMessage(JSON.stringify(message)); }

  function emit(type, message) {
    (listeners[type] || []).slice().forEach(function (fn) { fn(message); });
    (listeners["*"] || []).slice().forEach(function (fn) { fn(message); });
  }

  function request(message, onInput) {
    var id = nextId++;
    message.id = id;
    return new Promise(function (resolve) {
      pending[id] = { resolve: resolve, onInput: onInput };
      send(message);
    });
  }

  channel.addEventListener("message", function (event) {
    var message = typeof event.data === "string" ? JSON.parse(event.data) : event.data;
    if (!message || typeof message.t !== "string") return;
    switch (message.t) {
      case "hello": state.hello = message; state.devices = message.devices || []; break;
      case "players": state.devices = message.devices || []; break;
      case "pause": state.paused = true; break;
      case "resume": state.paused = false; break;
      case "assign":
      case "keyboardResult":
        var done = pending[message.id];
        if (done) { delete pending[message.id]; done.resolve(message); }
        break;
      case "keyboardInput":
        var typing = pending[message.id];
        if (typing && typing.onInput) typing.onInput(message.text);
        break;
    }
    emit(message.t, message);
  });

  window.Alratra = {
    on: function (type, fn) { (listeners[type] = listeners[type] || []).push(fn); return fn; },
    off: function (type, fn) { listeners[type] = (listeners[type] || []).filter(function (f) { return f !== fn; }); },
    get profile() { return state.hello ? state.hello.profile : null; },
    get devices() { return state.devices; },
    get paused() { return state.paused; },
    init: function () { send({ t: "init" }); },
    vibrate: function (player, duration, strength) { send({ t: "vibrate", player: player, duration: duration, strength: strength }); },
    requestPlayers: function (count) { return request({ t: "players", count: count }); },
    requestText: function (options, onInput) {
      options = options || {};
      return request({ t: "keyboard", title: options.title, text: options.text, placeholder: options.placeholder,
        maxLength: options.maxLength, mode: options.mode }, onInput);
    },
    closeText: function () { send({ t: "keyboardClose" }); },
    menu: function () { send({ t: "menu" }); },
    exit: function () { send({ t: "exit" }); }
  };

  if (document.readyState === "loading") document.addEventListener("DOMContentLoaded", window.Alratra.init);
  else window.Alratra.init();
})();
