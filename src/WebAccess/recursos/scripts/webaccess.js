// Script de acessibilidade do WebAccess: acrescentado a cada documento. Fala o foco, navega por
// letras no modo de navegação, lista os elementos, localiza, lê a página e conversa com o programa
// por chrome.webview.postMessage (JSON com a chave "t").
(function () {
  if (window.__webaccess || !window.chrome || !chrome.webview) return;
  var cfg = {}, edicao = false, ids = new WeakMap(), porId = {}, proximo = 1, campoEmoji = null, achados = [], atual = -1, eventos = [], visitados = {};
  function enviar(m) { try { chrome.webview.postMessage(JSON.stringify(m)); } catch (e) { } }
  function falar(texto, interromper) { if (texto) enviar({ t: 'falar', texto: texto, interromper: interromper !== false }); }
  function id(el) { if (!ids.has(el)) { ids.set(el, proximo); porId[proximo++] = el; } return ids.get(el); }
  function texto(el) { return ((el.getAttribute && (el.getAttribute('aria-label') || el.getAttribute('alt') || el.getAttribute('title'))) || el.innerText || el.value || el.textContent || '').trim().replace(/\s+/g, ' '); }
  function editavel(el) { return !!el && (el.isContentEditable || /^(TEXTAREA|SELECT)$/.test(el.tagName) || (el.tagName === 'INPUT' && !/^(button|submit|reset|checkbox|radio|image|hidden)$/i.test(el.type))); }
  var papeis = { A: ['link', 'link'], BUTTON: ['botão', 'botao'], INPUT: ['campo de edição', 'edicao'], TEXTAREA: ['campo de edição', 'edicao'], SELECT: ['caixa combinada', 'combo'], IMG: ['imagem', 'imagem'], H1: ['cabeçalho', 'cabecalho'], H2: ['cabeçalho', 'cabecalho'], H3: ['cabeçalho', 'cabecalho'], H4: ['cabeçalho', 'cabecalho'], H5: ['cabeçalho', 'cabecalho'], H6: ['cabeçalho', 'cabecalho'] };
  function papel(el) {
    if (el.tagName === 'INPUT' && /^(checkbox|radio)$/i.test(el.type)) return el.type === 'checkbox' ? ['caixa de seleção', 'caixa'] : ['botão de opção', 'opcao'];
    if (el.tagName === 'INPUT' && /^(button|submit|reset)$/i.test(el.type)) return ['botão', 'botao'];
    return papeis[el.tagName] || ['', 'outro'];
  }
  function anunciarFoco(el) {
    var p = papel(el), nivel = /^H(\d)$/.exec(el.tagName);
    enviar({ t: 'foco', nome: texto(el), papel: p[0], papelId: p[1], valor: editavel(el) && el.type !== 'password' ? (el.value || '') : '',
      estado: el.checked === true ? 'marcado' : el.checked === false && /checkbox|radio/.test(el.type) ? 'desmarcado' : '', nivel: nivel ? +nivel[1] : 0,
      atalho: el.accessKey || '', editavel: editavel(el), senha: el.type === 'password', imagem: el.tagName === 'IMG', falar: !!cfg.fala });
    var e = editavel(el);
    if (e !== edicao) { edicao = e; enviar({ t: 'modo', edicao: e }); }
  }
  var seletores = { H: 'h1,h2,h3,h4,h5,h6', K: 'a[href]', U: 'a[href]', V: 'a[href]', B: 'button,input[type=button],input[type=submit]', E: 'input:not([type=hidden]),textarea', F: 'input,select,textarea,button', G: 'img', T: 'table', L: 'ul,ol', X: 'input[type=checkbox]', R: 'input[type=radio]', C: 'select', P: 'p', I: 'li', N: 'p' };
  function ir(letra, voltar) {
    var lista = Array.prototype.slice.call(document.querySelectorAll(seletores[letra])).filter(function (el) {
      return el.offsetParent !== null && (letra !== 'U' || !visitados[el.href]) && (letra !== 'V' || visitados[el.href]) && (letra !== 'N' || !el.closest('a,nav'));
    });
    if (!lista.length) { falar('Não há mais elementos deste tipo.'); return; }
    var ativo = document.activeElement, i = lista.indexOf(ativo);
    var alvo = lista[voltar ? (i <= 0 ? lista.length - 1 : i - 1) : (i + 1) % lista.length];
    if (!alvo.hasAttribute('tabindex') && !/^(A|BUTTON|INPUT|SELECT|TEXTAREA)$/.test(alvo.tagName)) alvo.setAttribute('tabindex', '-1');
    alvo.focus(); alvo.scrollIntoView({ block: 'center' });
  }
  document.addEventListener('focusin', function (e) { anunciarFoco(e.target); }, true);
  var insert = false;
  document.addEventListener('keydown', function (e) {
    eventos.push({ tipo: 'keydown', tecla: e.key.length === 1 ? 'caractere' : e.key, hora: Date.now() }); if (eventos.length > 160) eventos.shift();
    if (e.key === 'Insert') { insert = true; return; }
    if (e.ctrlKey && !e.altKey && /^[ldt]$/i.test(e.key)) { enviar({ t: 'tecla', k: String(e.keyCode), ctrl: true, alt: false, shift: e.shiftKey }); return; }
    // Insert é o modificador de leitor de telas: Insert+F7 lista os elementos, Insert+T lê o título.
    if (insert && (e.key === 'F7' || /^t$/i.test(e.key))) { e.preventDefault(); enviar({ t: e.key === 'F7' ? 'listaElementos' : 'lerTitulo' }); return; }
    if (e.altKey && e.key === 'ArrowDown' && editavel(e.target) && document.querySelector('input[type=password][aria-description]')) { e.preventDefault(); enviar({ t: 'escolherConta' }); return; }
    if (cfg.fala && cfg.eco && editavel(e.target) && e.key.length === 1 && e.target.type !== 'password') falar(e.key, true);
    if (!cfg.fala || edicao || !cfg.navRapida || e.ctrlKey || e.altKey || e.metaKey) return;
    var letra = e.key.toUpperCase();
    if (seletores[letra]) { e.preventDefault(); ir(letra, e.shiftKey); }
  }, true);
  document.addEventListener('keyup', function (e) {
    if (e.key === 'Insert') insert = false;
    if (!editavel(e.target) || e.target.type === 'password' || !/^[ .,;:!?]$/.test(e.key)) return;
    var v = e.target.value || e.target.textContent || '', m = /([\wÀ-ÿ'-]+)[ .,;:!?]$/.exec(v.slice(0, e.target.selectionStart || v.length));
    if (m && cfg.fala && cfg.ecoPalavras) falar(m[1], true);
    if (m && cfg.corretor) enviar({ t: 'ortografia', texto: m[1] });
  }, true);
  // Regiões vivas (com a fala nativa), respostas de IA em conversas e legendas de vídeo.
  var chat = '[data-message-author-role=assistant],.model-response,.font-claude-message', espera = 0, legendaAnterior = '';
  new MutationObserver(function (ms) {
    ms.forEach(function (m) {
      var novo = m.addedNodes && m.addedNodes[0], el = novo && novo.nodeType === 1 ? novo : m.target.nodeType === 1 ? m.target : m.target.parentElement; if (!el) return;
      var viva = el.closest('[aria-live]:not([aria-live=off]),[role=alert],[role=status]'), resposta = el.closest(chat), legenda = el.closest('.ytp-caption-segment,.vjs-text-track-display');
      if (viva && cfg.fala && viva.id !== '__webaccess_aviso' && texto(viva)) enviar({ t: 'anunciar', texto: texto(viva), interromper: viva.getAttribute('aria-live') === 'assertive' || viva.getAttribute('role') === 'alert' });
      if (resposta && cfg.chat) { clearTimeout(espera); espera = setTimeout(function () { enviar({ t: 'chat', texto: texto(resposta), pedido: false, interromper: false }); }, 1500); }
      if (legenda && cfg.legendas && texto(legenda) !== legendaAnterior) { legendaAnterior = texto(legenda); enviar({ t: 'legenda', texto: legendaAnterior }); }
    });
  }).observe(document.documentElement, { childList: true, subtree: true, characterData: true });
  document.addEventListener('play', function (e) {
    var faixas = e.target.textTracks; if (!cfg.legendas || !faixas || !faixas.length || faixas[0].mode !== 'disabled') return;
    faixas[0].mode = 'hidden';
    faixas[0].addEventListener('cuechange', function () { var c = this.activeCues; if (c && c.length) enviar({ t: 'legenda', texto: c[0].text }); });
    enviar({ t: 'legendasAtivadas' });
  }, true);
  document.addEventListener('submit', function (e) {
    var senha = e.target.querySelector('input[type=password]'), usuario = e.target.querySelector('input[type=email],input[type=text]');
    if (senha && senha.value) enviar({ t: 'senhaUsada', usuario: usuario ? usuario.value : '', senha: senha.value });
  }, true);
  window.__webaccess = {
    config: function (c) { cfg = c || {}; },
    alternarModo: function () { edicao = !edicao; enviar({ t: 'modo', edicao: edicao }); },
    alvoDescricao: function (paginaInteira) {
      var el = document.activeElement;
      if (!paginaInteira && el && el.tagName === 'IMG') return this.retanguloAlvo();
      return { tipo: 'pagina' };
    },
    retanguloAlvo: function () {
      var el = document.activeElement; if (!el || el.tagName !== 'IMG') return null;
      var r = el.getBoundingClientRect(), fig = el.closest('figure'), leg = fig && fig.querySelector('figcaption');
      return { tipo: 'imagem', janela: window.innerWidth, x: r.left, y: r.top, w: r.width, h: r.height, alt: el.alt || '', legenda: leg ? texto(leg) : '' };
    },
    avisoVivo: function (t, urgente) {
      var r = document.getElementById('__webaccess_aviso');
      if (!r) { r = document.createElement('div'); r.id = '__webaccess_aviso'; r.style.cssText = 'position:absolute;left:-9999px'; document.body.appendChild(r); }
      r.setAttribute('aria-live', urgente ? 'assertive' : 'polite'); r.textContent = t;
    },
    prepararEmoji: function () { campoEmoji = editavel(document.activeElement) ? document.activeElement : null; return { ok: !!campoEmoji }; },
    concluirEmoji: function (glifo) {
      var c = campoEmoji; campoEmoji = null; if (!c || !glifo) return { ok: false };
      c.focus(); return { ok: document.execCommand('insertText', false, glifo) };
    },
    contasLogin: function (n) { var s = document.querySelector('input[type=password]'); if (s) s.setAttribute('aria-description', n + ' contas salvas'); },
    preencherLogin: function (origem, usuario, senha) {
      if (location.origin !== origem) return { usuario: false, senha: false };
      var s = document.querySelector('input[type=password]'), u = document.querySelector('input[type=email],input[autocomplete=username],input[type=text]');
      function pôr(el, v) { if (!el) return false; el.value = v; el.dispatchEvent(new Event('input', { bubbles: true })); return true; }
      return { usuario: !!usuario && pôr(u, usuario), senha: pôr(s, senha) };
    },
    diagnosticoDigitacao: function () { return { eventos: eventos.slice() }; },
    elementos: function () {
      var tipos = { 'h1,h2,h3,h4,h5,h6': 'Cabeçalhos', 'a[href]': 'Links', 'input:not([type=hidden]),select,textarea': 'Campos de formulário', 'button': 'Botões', 'img': 'Imagens', 'main,nav,header,footer,aside,[role=region]': 'Regiões', 'table': 'Tabelas' }, itens = [];
      Object.keys(tipos).forEach(function (s) {
        document.querySelectorAll(s).forEach(function (el) { var n = /^H(\d)$/.exec(el.tagName); itens.push({ id: id(el), tipo: tipos[s], texto: texto(el) || el.tagName.toLowerCase(), nivel: n ? +n[1] : 0 }); });
      });
      return { itens: itens };
    },
    irPara: function (n) { var el = porId[n]; if (!el) return { ok: false }; if (el.tabIndex < 0 && !el.hasAttribute('tabindex')) el.setAttribute('tabindex', '-1'); el.focus(); el.scrollIntoView({ block: 'center' }); return { ok: true }; },
    focarInicial: function () { var c = document.querySelector('[autofocus],input[type=search],input[type=text]'); if (c) c.focus(); },
    lerTudo: function (doInicio) { var t = (document.body ? document.body.innerText : '').trim(); if (cfg.fala) falar(t, true); return { ok: t.length > 0 }; },
    lerUltimaResposta: function () { var r = document.querySelectorAll('[data-message-author-role=assistant],.model-response,.font-claude-message'); if (r.length) enviar({ t: 'chat', texto: texto(r[r.length - 1]), pedido: true, interromper: true }); },
    parar: function () { },
    localizar: function (busca, voltar, maiusculas) {
      var corpo = document.body ? document.body.innerText : '', a = maiusculas ? corpo : corpo.toLowerCase(), b = maiusculas ? busca : busca.toLowerCase();
      achados = []; for (var i = a.indexOf(b); b && i >= 0; i = a.indexOf(b, i + 1)) achados.push(i);
      if (!achados.length) return { encontrado: false };
      atual = voltar ? (atual <= 0 ? achados.length - 1 : atual - 1) : (atual + 1) % achados.length;
      window.find && window.find(busca, maiusculas, voltar, true);
      var p = achados[atual]; return { encontrado: true, total: achados.length, atual: atual + 1, contexto: corpo.substr(Math.max(0, p - 30), busca.length + 60).replace(/\s+/g, ' ') };
    },
    limparLocalizar: function () { achados = []; atual = -1; var s = window.getSelection(); if (s) s.removeAllRanges(); },
    palavraNoCursor: function () { var el = document.activeElement; if (!editavel(el)) return null; return { texto: el.value || el.textContent || '', pos: el.selectionStart || 0 }; },
    substituirPalavra: function (inicio, fim, nova) { var el = document.activeElement; if (!editavel(el) || el.value === undefined) return { ok: false }; el.setRangeText(nova, inicio, fim, 'end'); el.dispatchEvent(new Event('input', { bubbles: true })); return { ok: true }; },
    resumo: function () {
      function n(s) { return document.querySelectorAll(s).length; }
      return { texto: (document.title || 'Sem título') + '. ' + n('h1,h2,h3,h4,h5,h6') + ' cabeçalhos, ' + n('a[href]') + ' links, ' + n('form') + ' formulários, ' + n('img') + ' imagens.' };
    },
    visitados: function (lista) { (lista || []).forEach(function (u) { visitados[u] = true; }); }
  };
  function pronto() {
    enviar({ t: 'pronto' });
    var links = Array.prototype.map.call(document.querySelectorAll('a[href]'), function (a) { return a.href; });
    if (links.length) enviar({ t: 'links', urls: links });
    if (document.querySelector('input[type=password]')) enviar({ t: 'login', vazio: !document.querySelector('input[type=password]').value });
  }
  if (document.readyState === 'loading') document.addEventListener('DOMContentLoaded', pronto); else pronto();
})();
