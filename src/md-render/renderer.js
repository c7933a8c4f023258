// Markdown 排版页面：按 MarkdownRenderer 写入的文本与参数排成可打印的页面，完成后在 window.__qkMarkdownState 报告
// { status: "ready", warning } 或 { status: "error", message }，由程序打印为 PDF。
(function () {
  'use strict';
  var data = window.__qkMarkdownData || {};
  var localImage = 'https://pdfworkbench-local.invalid/image?path=';
  var originals = {};

  // 本地图片按 Markdown 所在目录（sourceBase）解析，经程序的本地图片地址读取；https 图片是否放行由程序决定。
  function imageSource(value) {
    var source = String(value || '').trim();
    try { source = decodeURI(source); } catch (error) { }
    var shown = source;
    if (/^[a-zA-Z]:[\\/]/.test(source)) source = 'file:///' + source;
    else if (/^\\\\/.test(source)) source = 'file:' + source;
    var url;
    try { url = new URL(source, data.sourceBase); } catch (error) { return value; }
    var result = url.protocol === 'file:' ? localImage + encodeURIComponent(url.href) : url.href;
    originals[result] = shown;
    return result;
  }

  // $…$ 行内公式与 $$…$$ 公式块，由 KaTeX 排版。
  function math(md) {
    md.inline.ruler.after('escape', 'math_inline', function (state, silent) {
      var src = state.src, start = state.pos;
      if (src.charCodeAt(start) !== 0x24) return false;
      var marker = src.charCodeAt(start + 1) === 0x24 ? '$$' : '$', end = start + marker.length;
      while ((end = src.indexOf(marker, end)) !== -1 && src.charCodeAt(end - 1) === 0x5C) end++;
      var content = end === -1 ? '' : src.slice(start + marker.length, end);
      if (!content || (marker === '$' && /^\s|\s$/.test(content))) return false;
      if (!silent) { var token = state.push('math', 'math', 0); token.content = content; token.markup = marker; }
      state.pos = end + marker.length;
      return true;
    });
    md.block.ruler.before('fence', 'math_block', function (state, startLine, endLine, silent) {
      var text = state.src.slice(state.bMarks[startLine] + state.tShift[startLine], state.eMarks[startLine]).trim();
      if (text.slice(0, 2) !== '$$') return false;
      var body = text.slice(2), line = startLine;
      while (body.slice(-2) !== '$$' || (line === startLine && text.length < 4)) {
        if (++line >= endLine) return false;
        body += '\n' + state.src.slice(state.bMarks[line] + state.tShift[line], state.eMarks[line]).trim();
      }
      if (silent) return true;
      var token = state.push('math', 'math', 0);
      token.block = true; token.content = body.slice(0, -2); token.markup = '$$'; token.map = [startLine, line + 1];
      state.line = line + 1;
      return true;
    }, { alt: ['paragraph', 'reference', 'blockquote', 'list'] });
    md.renderer.rules.math = function (tokens, index) {
      return katex.renderToString(tokens[index].content, { displayMode: tokens[index].markup === '$$', throwOnError: false, output: 'html' });
    };
  }

  function family(name, fallback) {
    var clean = String(name || '').replace(/["\\;{}]/g, '').trim();
    return (clean ? '"' + clean + '", ' : '') + fallback;
  }

  function settle(image) {
    return new Promise(function (resolve) {
      if (image.complete) { resolve(image.naturalWidth > 0); return; }
      image.addEventListener('load', function () { resolve(true); });
      image.addEventListener('error', function () { resolve(false); });
    });
  }

  async function render() {
    var style = document.documentElement.style;
    style.setProperty('--font', family(data.fontFamily, '"Microsoft YaHei", "Noto Sans CJK SC", sans-serif'));
    style.setProperty('--code-font', family(data.codeFontFamily, 'Consolas, "Noto Sans Mono CJK SC", monospace'));
    style.setProperty('--font-size', Number(data.fontSize || 12) + 'pt');
    style.setProperty('--line-height', String(Number(data.lineHeight || 1.6)));
    document.body.className = 'style-' + (data.style === 'print' ? 'print' : 'reading') + (data.codeWrap === false ? '' : ' code-wrap');

    var md = window.markdownit({
      html: true, linkify: true,
      highlight: function (code, language) {
        return language && hljs.getLanguage(language) ? hljs.highlight(code, { language: language, ignoreIllegals: true }).value : '';
      }
    }).use(window.markdownitFootnote).use(math);
    var fence = md.renderer.rules.fence;
    md.renderer.rules.fence = function (tokens, index, options, env, self) {
      var token = tokens[index];
      if (token.info.trim().split(/\s+/)[0] === 'mermaid') return '<div class="mermaid">' + md.utils.escapeHtml(token.content) + '</div>\n';
      return fence(tokens, index, options, env, self);
    };
    DOMPurify.addHook('uponSanitizeAttribute', function (node, event) {
      if (node.nodeName === 'IMG' && event.attrName === 'src') event.attrValue = imageSource(event.attrValue);
    });
    var root = document.getElementById('document');
    root.appendChild(DOMPurify.sanitize(md.render(String(data.markdown || '')), { RETURN_DOM_FRAGMENT: true }));

    var images = Array.prototype.slice.call(root.querySelectorAll('img'));
    var loaded = await Promise.all(images.map(settle));
    var missing = images.filter(function (image, index) { return !loaded[index]; });
    var warning = '';
    if (missing.length) {
      var names = missing.map(function (image) { return originals[image.getAttribute('src')] || image.getAttribute('src') || ''; });
      if (data.missingResource !== 'placeholder') throw new Error('有 ' + missing.length + ' 张图片无法加载：' + names.join('、'));
      missing.forEach(function (image, index) {
        var mark = document.createElement('span');
        mark.className = 'missing-image';
        mark.textContent = '［图片无法加载：' + (image.getAttribute('alt') || names[index]) + '］';
        image.replaceWith(mark);
      });
      warning = '有 ' + missing.length + ' 张图片无法加载，已用占位文字代替：' + names.join('、');
    }

    var diagrams = root.querySelectorAll('.mermaid');
    if (diagrams.length) {
      mermaid.initialize({ startOnLoad: false, securityLevel: 'strict', theme: data.style === 'print' ? 'neutral' : 'default' });
      try { await mermaid.run({ nodes: diagrams }); }
      catch (error) { throw new Error('Mermaid 图表无法渲染：' + (error && error.message || error)); }
    }
    if (document.fonts) await document.fonts.ready;
    return warning;
  }

  render().then(function (warning) {
    window.__qkMarkdownState = { status: 'ready', warning: warning };
  }, function (error) {
    window.__qkMarkdownState = { status: 'error', message: 'Markdown 内容未能完整渲染：' + (error && error.message || error) };
  });
})();
