// FPS GARAJI page: plain DOM in a frameless window; every action is an {id, cmd, args} message to Bridge.
const $=s=>document.querySelector(s);
const add=(e,k)=>{for(const x of [k].flat(9))if(x!=null&&x!==false&&x!=='')e.append(x instanceof Node?x:String(x));return e};
const put=(o,x)=>(o.replaceChildren(),add(o,x));
// h('tag.cls', {attrs/on*}, ...children): text always becomes a text node, never markup.
function h(t,a,...k){const[g,...c]=t.split('.'),e=document.createElement(g);if(c.length)e.className=c.join(' ');
  if(a==null||typeof a!='object'||a instanceof Node||Array.isArray(a))k.unshift(a);
  else for(const n in a){const v=a[n];n.startsWith('on')?e.addEventListener(n.slice(2),v):n in e&&n!='list'&&n!='style'?e[n]=v:e.setAttribute(n,v)}
  return add(e,k)}
const btn=(t,f,sec)=>{const b=h('button'+(sec?'.sec':''),t);b.onclick=()=>f(b);return b};
const sel=a=>h('select',a.map(([v,t])=>h('option',{value:v},t)));
const fmt=v=>v==null||String(v).trim()==''?'—':v===true?'Evet':v===false?'Hayır':String(v);
const cell=v=>v instanceof Node||Array.isArray(v)?v:fmt(v);
const kv=r=>h('table.kv',r.filter(Boolean).map(([l,v])=>h('tr',h('th',l),h('td',cell(v)))));
const bar=p=>h('div.bar',h('i',{style:`width:${Math.max(0,Math.min(100,p||0))}%`}));
const note=(c,...k)=>h('div.note.'+c,...k);
const deg=v=>v>=0?v+' °C':'—';
const day=s=>typeof s=='number'?new Date(s).toLocaleString('tr-TR'):String(s||'').replace('T',' ').slice(0,16);
const many=x=>Array.isArray(x)?x.length:x||0;
// table(rows, [[field|fn, heading]], pick): pick(row) gives the attributes of a leading checkbox.
function table(a,cols,pick,empty){if(!a||!a.length)return h('p.mut',empty||'Liste boş.');
  return h('table',h('tr',pick?h('th'):null,cols.map(c=>h('th',c[1]))),a.map(r=>h('tr',pick?h('td',h('input',{type:'checkbox',...pick(r)})):null,
    cols.map(([k])=>h('td',cell(typeof k=='function'?k(r):r[k]))))))}
const picked=e=>[...e.querySelectorAll('td>input[type=checkbox]:checked')].map(i=>i.value);

// ---- bridge ----
const W=window.chrome&&chrome.webview,wait={},pre=Math.random().toString(36).slice(2,7);let seq=0;
W&&W.addEventListener('message',e=>{let m;try{m=typeof e.data=='string'?JSON.parse(e.data):e.data}catch{return}
  const p=m&&wait[m.id];if(!p)return;delete wait[m.id];m.ok?p[0](m.data):p[1](new Error(m.data&&m.data.error||'Bilinmeyen hata'))});
function call(cmd,args={}){return new Promise((ok,no)=>{if(!W)return no(new Error('Uygulama bağlantısı yok: bu sayfa FPS GARAJI içinde açılmalı.'));
  const id=pre+ ++seq;wait[id]=[ok,no];W.postMessage({id,cmd,args})})}
function err(o,e){const s=String(e&&e.message||e),[p,r]=(/^(PREMIUM_GEREKLI|GUNCELLE_GEREKLI|NOSERVER):\s*([\s\S]*)$/.exec(s)||[]).slice(1);
  put(o,p=='PREMIUM_GEREKLI'?note('prem',h('b','Premium özellik. '),r,' ',btn('Premium\'u etkinleştir',()=>go('lic'))):
    p=='GUNCELLE_GEREKLI'?note('warn',h('b','Güncelleme gerekli. '),r,' ',btn('Güncellemeye git',()=>go('help'))):
    p?note('warn',r,' ',btn('İnternetsiz etkinleştir',()=>go('lic','off'))):note('bad',s))}
// Runs a command (or an async function), draws the answer with show into o, or the error there.
async function run(o,cmd,args,show,b){if(b)b.disabled=true;put(o,h('p.mut','Çalışıyor…'));
  try{const d=typeof cmd=='function'?await cmd():await call(cmd,args);put(o,show?show(d):note('ok','Tamamlandı.'));return d}
  catch(e){err(o,e)}finally{if(b)b.disabled=false}}
// Asks again while busy(d) holds and the screen has not changed (go bumps tok).
function poll(o,cmd,show,busy,ms=1000){const t=tok;(async function f(){try{const d=await call(cmd);if(t!=tok)return;put(o,show(d));if(busy(d))setTimeout(()=>t==tok&&f(),ms)}catch(e){t==tok&&err(o,e)}})()}
function dlg(body,btns){return new Promise(res=>{const m=$('#modal');
  m.replaceChildren(h('div.dlg',body,h('div.row',btns.map(([t,f],i)=>h('button'+(i<btns.length-1?'.sec':''),{onclick:()=>{const v=f?f():null;m.hidden=true;res(v)}},t)))));m.hidden=false})}
// Confirmation before anything that changes the system; rp adds the restore point option.
const sure=(t,rp)=>dlg([h('p',t),rp&&h('label',h('input',{type:'checkbox',checked:true,id:'rp'}),'Önce geri yükleme noktası oluştur')],[['Vazgeç'],['Devam',()=>({rp:!!(rp&&$('#rp').checked)})]]);
// startup.disable, debloat.remove, drivers.install: restorePoint=true means "already taken", so sending it skips the class's own point.
const rpSkip=(y,a)=>y.rp?a:{...a,restorePoint:true};
const web=(url,o)=>run(o||$('#notes').appendChild(h('div')),'open.url',{url},()=>h('p.mut','Bağlantı tarayıcıda açıldı.'));

// ---- screens ----
const S={home:['Ana Sayfa',home],sys:['Sistem',sys],opt:['Optimizasyon',opt],mode:['Oyun Modu',mode],games:['Oyunlar',games],steam:['Steam ve CS2',steam],
  fps:['FPS Ölçümü',fps],net:['Ağ',net],dpi:['Discord Erişimi',dpi],clean:['Temizlik ve Onarım',clean],apps:['Uygulamalar',apps],disk:['Disk ve Sürücüler',disk],
  fmt:['Format Sonrası',fmtS],shots:['Ayar Görselleri',shots],lic:['Premium',lic],help:['Destek ve Güncelleme',help]};
let tok=0,ann,updP;
function go(k,arg){tok++;document.querySelectorAll('nav a').forEach(a=>a.classList.toggle('on',a.dataset.k==k));
  const m=$('#main');m.replaceChildren();$('#scroll').scrollTop=0;S[k][1](m,arg)}

const card=(l,v,p)=>h('div.card',h('small',l),h('span.v',v),p>=0&&bar(p));
function home(m){const g=h('div'),t=h('div'),b=h('div'),a=h('div');
  add(m,[h('h2','Canlı durum'),g,h('h2','İşlemci sıcaklığı'),t,h('h2','Optimizasyon'),b,h('h2','Duyurular'),a]);
  poll(g,'sys.live',live,()=>true,2000);temp(t);
  run(b,'boost.state',{},d=>h('div.row',d.active?`Optimizasyon uygulanmış: ${d.count} değişiklik grubu.`:'Henüz optimizasyon uygulanmadı.',btn('Optimizasyona git',()=>go('opt'),1)));
  run(a,()=>ann||call('duyuru.list'),0,duyuru)}
const live=d=>h('div.grid',card('İşlemci',d.cpu+' %',d.cpu),card(`RAM · ${d.ramUsedGB} / ${d.ramTotalGB} GB`,d.ram+' %',d.ram),
  card('Ekran kartı',d.gpu>=0?d.gpu+' %':'—',d.gpu),card('Ekran kartı belleği',d.vramTotal>0?`${d.vramUsed} / ${d.vramTotal} MB`:'—',d.vramTotal>0?100*d.vramUsed/d.vramTotal:-1),
  card('İşlemci sıcaklığı',deg(d.cpuTemp)+(d.cpuTempSrc?' · '+d.cpuTempSrc:'')),card('Ekran kartı sıcaklığı',deg(d.gpuTemp)),card('Çalışan işlem',d.procs),card('Açık kalma süresi',d.uptimeH+' saat'));
function temp(o){run(o,'temp.status',{},d=>[kv([['Sıcaklık',d.temp>=0?d.temp+' °C':'Okunamıyor'],['Kaynak',d.src],['Sensör sürücüsü (PawnIO)',d.driver?'Kurulu':'Kurulu değil'],['winget',d.winget?'Var':'Yok']]),
  !d.driver&&btn('Sensör sürücüsünü kur',b=>sure('CPU sıcaklığını okumak için PawnIO sürücüsü winget ile kurulacak. Devam edilsin mi?').then(y=>y&&run(o,'temp.install',{},x=>note(x.ok?'ok':'bad',x.msg),b)))])}
const duyuru=d=>{const a=d&&d.duyurular||[];return a.length?a.map(x=>typeof x=='string'?note('info',x):note('info',h('b',x.baslik||x.title||''),h('div',x.metin||x.mesaj||x.text||''),x.url&&btn('Aç',b=>web(x.url),1))):h('p.mut','Şu an duyuru yok.')};

const SET=[['Ekran','ms-settings:display'],['Grafik ayarları','ms-settings:display-advancedgraphics'],['Oyun Modu','ms-settings:gaming-gamemode'],['Güç','ms-settings:powersleep'],
  ['Windows Update','ms-settings:windowsupdate'],['Başlangıç uygulamaları','ms-settings:startupapps'],['Çekirdek yalıtımı','windowsdefender://coreisolation']];
const TIER={dusuk:'Giriş seviyesi',orta:'Orta seviye',yuksek:'Üst seviye'};
function sys(m){const i=h('div'),hl=h('div'),o=h('div'),sc=h('div'),st=h('div');
  add(m,[h('h2','Sistem bilgisi'),i,h('h2','BIOS ve ekran kartı sürücüsü'),hl,h('h2','Tarama ve rapor'),
    h('div.row',btn('Sistemi tara',b=>run(sc,'scan.run',{},scan,b)),btn('HTML rapor oluştur',b=>run(o,'report.export',{},d=>note('ok','Rapor masaüstüne kaydedildi: '+d.path),b),1),
      btn('Ekran kartı sınıfı',b=>run(o,'gpu.tier',{},d=>h('p','Ekran kartı sınıfı: '+(TIER[d.tier]||d.tier)),b),1)),o,sc,
    h('h2','Windows ayarları'),h('div.row',SET.map(([l,u])=>btn(l,b=>run(st,'open.settings',{uri:u},()=>h('p.mut',l+' açıldı.'),b),1))),st]);
  run(i,'sys.info',{},info);run(hl,'sys.health',{},health)}
const yn=v=>v?'Evet':'Hayır',J=(...a)=>a.filter(x=>x!=null&&x!==''&&x!==0&&x!==false).join(' ').replace(/^· /,'')||'—';
const info=s=>kv([['Bilgisayar',s.MachineName],['Windows',J(s.Os,s.Build&&`(build ${s.Build})`)],['İşlemci',J(s.Cpu,s.Cores&&`· ${s.Cores} çekirdek / ${s.Threads} iş parçacığı`)],
  ['Ekran kartı',J(s.Gpu,s.VramMB&&`· ${s.VramMB} MB`)],['Tüm ekran kartları',s.GpuList],['Ekran kartı sürücüsü',J(s.GpuDriverFriendly,s.GpuDriverDate&&`(${s.GpuDriverDate})`,s.Wddm&&`· WDDM ${s.Wddm/10}`)],
  ['RAM',J(s.RamGB&&s.RamGB+' GB',s.Ddr,s.RamSpeedConfigured&&`· ${s.RamSpeedConfigured} MT/s (en çok ${s.RamSpeedRated})`,s.RamModules&&`· ${s.RamModules} modül`)],
  ['Anakart',J(s.BoardVendor,s.Board)],['BIOS',J(s.BiosVendor,s.BiosVersion,s.BiosDate&&`(${s.BiosDate})`)],['Cihaz',J(s.SysVendor,s.SysModel,s.Laptop?'· Dizüstü':'· Masaüstü')],
  ['Monitör',J(s.Resolution,s.RefreshNow&&`@ ${s.RefreshNow} Hz (en çok ${s.RefreshMax} Hz)`)],['Sistem diski',J(s.SystemDisk,s.DiskFreePct&&`· %${s.DiskFreePct} boş`)],
  ['UEFI / Secure Boot',`${yn(s.Uefi)} / ${s.SecureBootKnown?yn(s.SecureBoot):'Bilinmiyor'}`],['TPM 2.0',yn(s.Tpm2)],['VBS / Bellek bütünlüğü',s.VbsKnown?`${yn(s.VbsRunning)} / ${yn(s.HvciRunning)}`:'Bilinmiyor'],
  ['GPU zamanlayıcısı',s.HagsCapable?(s.HagsOn?'Açık':'Kapalı'):'Desteklenmiyor'],['Yeniden boyutlanabilir BAR',s.Nvidia?(s.Bar1MB>0?'Açık':'Kapalı'):'—']]);
function health(d){const o=h('div'),B=d.bios||{},D=d.driver||{};
  return [kv([['Anakart',d.board],['BIOS sürümü',d.biosVersion],['BIOS tarihi',d.biosDate]]),
    note(B.level||'info',h('b',B.title),' ',B.msg,B.months>=0&&` (${B.months} ay)`,' ',B.url&&btn('Üreticinin destek sayfası',()=>web(B.url,o),1)),
    h('div.row',btn('BIOS\'a yeniden başlat',b=>sure('Bilgisayar 5 saniye içinde yeniden başlayıp BIOS ayarlarına girecek. Açık işlerini kaydet. Devam edilsin mi?')
      .then(y=>y&&run(o,'bios.reboot',{},()=>note('warn','Yeniden başlatılıyor… Vazgeçtiysen iptal et.'),b))),btn('Yeniden başlatmayı iptal et',b=>run(o,'bios.cancel',{},()=>h('p.mut','İptal edildi.'),b),1)),
    kv([['Ekran kartı',D.name],['Sürücü sürümü',D.version],['Sürücü tarihi',D.date],['Sürücü yaşı',D.months>=0?D.months+' ay':'Bilinmiyor']]),
    h('div.row',D.url&&btn('Sürücü indirme sayfası',()=>web(D.url,o),1)),o]}
const ST={ok:'İyi',warn:'Dikkat',bad:'Sorun',info:'Bilgi'},col=n=>n>=80?'ok':n>=55?'warn':'bad';
const scan=d=>[h('div.row',h('span.score.b-'+col(d.score),d.score),h('span.mut','/ 100 sistem puanı'),d.before&&h('span.mut',` · ilk tarama: ${d.before.score} (${day(d.before.date)})`)),
  table(d.checks,[[c=>h('b.b-'+c.status,ST[c.status]||c.status),'Durum'],[c=>[h('b',c.title),h('div.mut',c.detail),c.advice&&h('div','Öneri: '+c.advice)],'Kontrol']],0,'Sorun bulunmadı.')];

const TG={game:'Oyun',input:'Fare',net:'Ağ',power:'Güç',system:'Sistem'};
function opt(m){const dv=sel([['','Otomatik algıla'],['desktop','Masaüstü'],['laptop','Dizüstü']]),l=h('div'),o=h('div'),g=h('div'),u=h('div'),r=h('div'),lg=h('div'),lo=h('div'),lbl=h('input',{value:'Elle oluşturuldu',size:30});
  const load=()=>run(l,'tweaks.list',{device:dv.value||null},d=>[h('p.mut','Cihaz: '+(d.laptop?'Dizüstü':'Masaüstü')),table(d.tweaks,[[t=>[h('b',t.name),h('div.mut',t.desc)],'Ayar'],[t=>TG[t.group]||t.group,'Grup'],
    [t=>t.applied?'Uygulandı':t.on?'Zaten açık':t.suits?'Kapalı':'Bu cihaza uygun değil','Durum'],[t=>t.reboot?'Gerekir':'','Yeniden başlatma']],t=>({value:t.id,checked:t.suits&&!t.on&&!t.applied,disabled:!t.suits}))]);
  const groups=()=>run(g,'tweaks.groups',{},d=>table(d.groups,[['label','Değişiklik'],[x=>day(x.date),'Tarih'],['count','Kayıt'],
    [x=>btn('Geri al',b=>sure(`"${x.label}" geri alınsın mı?`).then(y=>y&&run(u,'tweaks.undoone',{tag:x.tag},undo,b).then(groups)),1),'']],0,'Geri alınacak değişiklik yok.'));
  dv.onchange=load;
  add(m,[h('h2','Optimizasyon ayarları'),h('div.row','Cihaz türü: ',dv),l,h('div.row',btn('Seçilenleri uygula',b=>{const ids=picked(l);if(!ids.length)return put(o,h('p.mut','Önce en az bir ayar seç.'));
      sure(`${ids.length} ayar uygulanacak. Her değişiklik yedeklenir ve geri alınabilir.`,1).then(y=>y&&run(o,'tweaks.apply',{ids,label:'Optimizasyon',restorePoint:y.rp,device:dv.value||null},applied,b).then(()=>{load();groups()}))})),o,
    h('h2','Yapılan değişiklikler'),g,h('div.row',btn('Tümünü geri al',b=>sure('Programın yaptığı tüm değişiklikler geri alınsın mı?').then(y=>y&&run(u,'tweaks.undo',{},undo,b).then(groups)),1)),u,
    h('h2','Geri yükleme noktası'),h('div.row','Açıklama: ',lbl,btn('Oluştur',b=>run(r,'restore.create',{label:lbl.value},d=>note(d.ok?'ok':'bad',d.ok?'Geri yükleme noktası oluşturuldu.':'Geri yükleme noktası oluşturulamadı.'),b)),
      btn('Sistem Geri Yükleme\'yi aç',b=>run(r,'restore.open',{},()=>h('p.mut','Sistem Geri Yükleme açıldı.'),b),1)),r,
    h('h2','İşlem kaydı'),h('div.row',btn('Kayıt klasörünü aç',b=>run(lo,'open.logs',{},()=>h('p.mut','Klasör açıldı.'),b),1)),lo,lg]);
  load();groups();run(lg,'log.tail',{},a=>a.length?h('pre',a.join('\n')):h('p.mut','Kayıt yok.'))}
const applied=d=>[note(many(d.failed)?'warn':'ok',`${many(d.ok)} ayar uygulandı, ${many(d.failed)} başarısız.`+(d.reboot?' Bazı ayarlar için bilgisayarı yeniden başlat.':'')),
  table(d.results,[['name','Ayar'],[x=>x.ok?'Tamam':x.error||'Hata','Sonuç']])];
const undo=d=>note(many(d.failed)?'warn':'ok',`${many(d.reverted)} kayıt geri alındı`+(many(d.failed)?`, ${many(d.failed)} kayıt geri alınamadı.`:'.'));

function mode(m){const s=h('div'),mo=h('div'),K=[['on','Oyun modu açık'],['power','Oyun sırasında yüksek performans güç planı'],['priority','Oyunun önceliğini yükselt'],['purge','Bekleme belleği 1 GB\'ı geçince boşalt']],cb={};
  K.forEach(([k])=>cb[k]=h('input',{type:'checkbox'}));
  const show=d=>{K.forEach(([k])=>cb[k].checked=!!d[k]);return kv([['Durum',d.on?'Açık':'Kapalı'],['Çalışan oyun',d.game||'Yok'],['Başlangıç',day(d.since)],['Bellek boşaltma',d.purges],
    ['Bekleme belleği',d.standbyMB>=0?d.standbyMB+' MB':'—'],['Değiştirilmiş bellek',d.modifiedMB>=0?d.modifiedMB+' MB':'—']])};
  const mc=h('input',{type:'checkbox'});
  mc.onchange=()=>run(mo,'maint.set',{on:mc.checked},d=>(mc.checked=d.on,h('p.mut',d.on?'Hatırlatıcı açık.':'Hatırlatıcı kapalı.'))).then(d=>d||(mc.checked=!mc.checked));
  add(m,[h('h2','Oyun oturumu modu'),h('p.mut','Kütüphanendeki bir oyun açılınca bilgisayarı oyun düzenine alır, oyun kapanınca geri döndürür.'),s,K.map(([k,t])=>h('div',h('label',cb[k],t))),
    h('div.row',btn('Kaydet',b=>run(s,'session.set',Object.fromEntries(K.map(([k])=>[k,cb[k].checked])),show,b))),
    h('h2','Aylık bakım hatırlatıcısı'),h('label',mc,'Her ayın 1\'inde 20:00\'de programı bakım hatırlatmasıyla aç'),mo]);
  run(s,'session.status',{},show);run(mo,'maint.get',{},d=>(mc.checked=d.on,h('p.mut',d.on?'Hatırlatıcı açık.':'Hatırlatıcı kapalı.')))}

let presets;
function games(m){const l=h('div');const load=(r,b)=>run(l,'games.list',{refresh:r},d=>[!d.steam&&h('p.mut','Steam bulunamadı.'),d.games.length?h('div.grid',d.games.map(game)):h('p.mut','Kurulu oyun bulunamadı.')],b);
  add(m,[h('h2','Oyun kütüphanesi'),h('div.row',btn('Yeniden tara',b=>load(true,b),1)),l]);load(false)}
function game(g){const o=h('div'),img=h('img.cover',{alt:'',onerror:()=>img.remove()}),
    T=(k,t,cmd)=>h('label',h('input',{type:'checkbox',checked:!!g[k],onchange:e=>run(o,cmd,{exe:g.exe,on:e.target.checked},d=>h('p.mut',t+(d.on?': açık.':': kapalı.'))).then(d=>d||(e.target.checked=!e.target.checked))}),t);
  const c=h('div.card',img,h('b',g.name),h('small',g.launcher),h('div.row',btn('Oyna',b=>run(o,'games.launch',{id:g.id},d=>h('p.mut',(d.name||g.name)+' başlatılıyor…'),b)),
    g.dir&&btn('Klasör',b=>run(o,'games.folder',{dir:g.dir},()=>h('p.mut','Klasör açıldı.'),b),1)),g.exe&&[T('gpuPref','Yüksek performanslı ekran kartı','games.gpupref'),T('extra','Ek güç (yüksek öncelik)','games.extra')],o);
  cover(g,img);
  if(g.appid)(presets=presets||call('data.get',{name:'steam_presets.json'})).then(a=>{const p=a.find(x=>x.appid==g.appid);p&&c.insertBefore(h('small',{title:p.desc||''},'Önerilen başlatma kodu: '+p.options),o)}).catch(()=>{});
  return c}
// Cover: Steam's image, else gorseller/oyun/<id> beside the program, else the launcher's image.
async function cover(g,img){try{let u=g.appid&&(await call('games.cover',{appid:String(g.appid),kind:'portrait'})).uri;
  u=u||(await call('asset.find',{names:['jpg','png','webp'].map(e=>`oyun/${g.id}.${e}`)})).uri||(await call('asset.get',{name:`oyun/${String(g.launcher).toLowerCase()}.png`})).uri;
  u?img.src=u:img.remove()}catch{img.remove()}}

function steam(m){const l=h('div'),o=h('div'),c=h('div'),C={fps:[1,'FPS sınırını kaldır (fps_max 0)'],net:[1,'Ağ hızını yükselt (rate 786432)'],showfps:[0,'FPS göstergesi'],nofocus:[1,'Arka plandayken yavaşlamayı kapat'],music:[1,'Menü müziğini kapat']},cb={};
  const opts=x=>{const i=h('input',{value:x.current||x.options||'',size:36,placeholder:'Başlatma kodu yok'});return [i,btn('Uygula',b=>sure(`${x.name} için başlatma kodu yazılacak. Steam açıksa kapatılıp yeniden açılır. Devam edilsin mi?`)
    .then(y=>y&&run(o,'steam.apply',{appid:String(x.appid),options:i.value},d=>note('ok','Başlatma kodu kaydedildi.'+(d.restarted?' Steam yeniden açıldı.':'')),b)))]};
  const load=()=>run(l,'steam.list',{},d=>[kv([['Steam',d.found?d.path:'Bulunamadı'],['Durum',d.running?'Açık':'Kapalı']]),h('h3','Önerilen ayarlar'),
    table(d.games,[[x=>[h('b',x.name),h('div.mut',x.desc)],'Oyun'],[x=>x.installed?'Kurulu':'Kurulu değil','Durum'],['options','Önerilen kod'],[opts,'Başlatma kodu']]),
    d.others&&d.others.length>0&&[h('h3','Diğer kurulu oyunlar'),table(d.others,[['name','Oyun'],[opts,'Başlatma kodu']])]]);
  for(const k in C)cb[k]=h('input',{type:'checkbox',checked:!!C[k][0]});
  add(m,[h('h2','Steam başlatma kodları'),h('div.row',btn('Steam\'i başlat',b=>run(o,'steam.start',{},()=>h('p.mut','Steam açılıyor…'),b),1),btn('Yenile',load,1)),o,l,
    h('h2','CS2 autoexec.cfg'),Object.keys(C).map(k=>h('div',h('label',cb[k],C[k][1]))),
    h('div.row',btn('autoexec.cfg yaz',b=>sure('CS2 autoexec.cfg yazılacak (eskisi yedeklenir). Devam edilsin mi?').then(y=>y&&run(c,'cfg.cs2',Object.fromEntries(Object.keys(C).map(k=>[k,cb[k].checked])),
      d=>[note('ok','Yazıldı: '+d.path),h('pre',d.content)],b)))),c]);
  load()}

function fps(m){const ps=h('select'),sec=h('input',{type:'number',value:60,min:10,max:300}),del=h('input',{type:'number',value:10,min:0,max:60}),o=h('div'),ov=h('div'),hi=h('div'),hs=h('div');
  const procs=()=>call('fps.processes').then(d=>{ps.replaceChildren(...d.list.map(p=>h('option',{value:p.pid},(p.isGame?'[Oyun] ':'')+p.name+' ('+p.process+')')));
    d.list.length||ps.append(h('option',{value:''},'Açık pencere yok'))}).catch(e=>err(o,e));
  const watch=()=>poll(o,'fps.status',fpsView,d=>d.state=='running'||d.state=='waiting');
  const nopid=x=>ps.options.length&&!+ps.value&&put(x,h('p.mut','Önce listeden bir oyun seç.'));
  add(m,[h('h2','FPS ölçümü'),h('p.mut','Oyunu aç, listeden seç, başlat ve bekleme süresi içinde oyuna geçip maça gir.'),h('div.row','Oyun: ',ps,btn('Yenile',procs,1)),
    h('div.row','Süre (sn): ',sec,'Bekleme (sn): ',del,btn('Ölçümü başlat',b=>nopid(o)||run(o,'fps.start',{pid:+ps.value,seconds:+sec.value,delay:+del.value},()=>h('p.mut','Başlıyor…'),b).then(d=>d&&watch())),
      btn('İptal',b=>run(o,'fps.cancel',{},0,b).then(d=>d&&watch()),1)),o,
    h('h2','Oyun üstü gösterge'),h('div.row',btn('Seçili oyunda aç',b=>nopid(ov)||run(ov,'overlay.start',{pid:+ps.value},ovView,b)),btn('Kapat',b=>run(ov,'overlay.stop',{},ovView,b),1)),ov,
    h('h2','Ölçüm geçmişi'),hs,hi]);
  procs();watch();run(ov,'overlay.status',{},ovView);
  run(hi,'fps.history',{},a=>table(a.slice().reverse(),[[r=>day(r.date),'Tarih'],['name','Oyun'],['avg','Ort. FPS'],['low1','%1 düşük'],['low01','%0,1 düşük'],
    [r=>r.optimized?'Sonra':'Önce','Optimizasyon'],[r=>btn('Paylaşım görseli',b=>savePng(share(r),r,hs,b),1),'']],0,'Henüz ölçüm yok.'))}
const ovView=d=>h('p',d.running?'Gösterge açık: '+d.name:'Gösterge kapalı.');
function fpsView(d){switch(d.state){case'idle':return h('p.mut','Süren ölçüm yok.');
  case'waiting':return note('info',`${d.name}: ölçüm ${d.remaining} sn sonra başlayacak. Oyuna geç ve maça gir.`);
  case'running':return [h('p',`${d.name} ölçülüyor… ${d.elapsed} / ${d.total} sn · anlık ${d.live} FPS`),bar(100*d.elapsed/d.total)];
  case'done':return result(d.result);default:return note('bad',d.error)}}
function result(r){const c=share(r),o=h('div');
  return [kv([['Ortalama FPS',r.avg],['%1 düşük',r.low1],['%0,1 düşük',r.low01],['Ort. kare süresi',r.frametimeAvg+' ms'],['En uzun kare',r.frametimeMax+' ms'],['Takılma',r.stutters],
    ['Süre',`${r.seconds} sn · ${r.frames} kare`],['Grafik API',r.api]]),c,h('div.row',btn('Paylaşım görselini kaydet',b=>savePng(c,r,o,b))),o]}
const savePng=(c,r,o,b)=>run(o,'fps.savepng',{data:c.toDataURL('image/png'),name:r.name},d=>note('ok','Masaüstüne kaydedildi: '+d.path),b);
// Share image: a 1200x630 canvas with the figures and the per-second FPS graph.
function share(r){const c=h('canvas',{width:1200,height:630}),x=c.getContext('2d'),F=(s,w='')=>x.font=`${w} ${s}px 'Segoe UI',sans-serif`,T=(t,px,py,cl)=>{x.fillStyle=cl;x.fillText(t,px,py)};
  x.fillStyle='#0b0d12';x.fillRect(0,0,1200,630);x.fillStyle='#22e07a';x.fillRect(0,0,1200,8);
  F(34,'bold');T('FPS GARAJI',60,80,'#22e07a');F(52,'bold');T(r.name||'',60,160,'#e9ecf3');F(24);T(`${day(r.date)} · ${r.api||''} · ${r.optimized?'optimizasyon sonrası':'optimizasyon öncesi'}`,60,205,'#8d96ab');
  [['ORTALAMA FPS',r.avg],['%1 DÜŞÜK',r.low1],['%0,1 DÜŞÜK',r.low01],['TAKILMA',r.stutters]].forEach(([l,v],i)=>{F(22);T(l,60+i*280,280,'#8d96ab');F(64,'bold');T(fmt(v),60+i*280,350,i?'#e9ecf3':'#22e07a')});
  const s=r.series||[],mx=Math.max(1,...s);x.strokeStyle='#22e07a';x.lineWidth=3;x.beginPath();
  s.forEach((v,i)=>{const px=60+i*1080/Math.max(1,s.length-1),py=580-v/mx*170;i?x.lineTo(px,py):x.moveTo(px,py)});x.stroke();return c}

function net(m){const o=h('div'),t=h('div'),r=h('div'),ok=(d,y,n)=>note(d.ok?'ok':'bad',d.ok?y:n);
  const w1=()=>poll(o,'net.status',netView,d=>d.state=='running'),w2=()=>poll(t,'net.tracestatus',trace,d=>d.state=='running');
  add(m,[h('h2','Bağlantı testi'),h('p.mut','Modeme, Cloudflare\'e ve Google\'a yaklaşık 20 saniye ping atar: gecikme, dalgalanma, paket kaybı.'),
    h('div.row',btn('Testi başlat',b=>run(o,'net.start',{},netView,b).then(d=>d&&w1())),btn('Durdur',b=>run(o,'net.cancel',{},0,b).then(d=>d&&w1()),1)),o,
    h('h2','Rota izleme'),h('div.row',btn('Rotayı izle',b=>run(t,'net.trace',{},trace,b).then(d=>d&&w2()))),t,
    h('h2','Ağ onarımı'),h('div.row',btn('DNS önbelleğini temizle',b=>run(r,'net.flushdns',{},d=>ok(d,'DNS önbelleği temizlendi.','DNS önbelleği temizlenemedi.'),b),1),
      btn('Ağı sıfırla',b=>sure('Winsock ve IP ayarları sıfırlanacak, DNS önbelleği temizlenecek; ardından bilgisayarı yeniden başlatman gerekir. Devam edilsin mi?')
        .then(y=>y&&run(r,'net.reset',{},d=>ok(d,'Ağ sıfırlandı. Bilgisayarı yeniden başlat.','Ağ sıfırlanamadı; programı yönetici olarak çalıştır.'),b)),1)),r]);
  w1();w2()}
const ms=v=>v<0?'—':v+' ms';
const netView=d=>d.state=='idle'?h('p.mut','Henüz test yapılmadı.'):[kv([['Bağlantı',d.adapter],d.wifi&&['Wi-Fi',J(d.wifiBand,d.wifiSignal&&'· sinyal '+d.wifiSignal,d.wifiChannel&&'· kanal '+d.wifiChannel,d.wifiRadio&&'· '+d.wifiRadio)],
  ['Durum',d.state=='done'?'Bitti':'Ölçülüyor…']]),table(d.results,[['label','Hedef'],['host','Adres'],[x=>ms(x.avg),'Ortalama'],[x=>x.min<0?'—':`${x.min}–${x.max} ms`,'En az–en çok'],
  [x=>x.jitter+' ms','Dalgalanma'],[x=>'%'+x.loss,'Kayıp'],[x=>`${x.sent} / ${x.count}`,'Gönderilen']]),d.advice&&h('ul',d.advice.map(x=>h('li',x)))];
const trace=d=>d.state=='idle'?h('p.mut','Henüz rota izlenmedi.'):[h('p',`Hedef: ${d.target}`+(d.state=='running'?' · izleniyor…':'')),
  table(d.hops,[['n','#'],['addr','Adres'],[x=>ms(x.avg),'Gecikme'],['lost','Kayıp'],[x=>x.private?'Ev / sağlayıcı iç ağı':'İnternet','Ağ']]),d.advice&&note('info',d.advice)];

function dpi(m){const st=h('div'),o=h('div'),me=sel([['9','Yöntem 9 (önerilen)'],['5','Yöntem 5'],['1','Yöntem 1']]),mo=sel([['discord','Yalnızca Discord'],['tum','Tüm bağlantılar']]),dn=h('input',{type:'checkbox',checked:true});
  const view=d=>{if(d.on){me.value=d.method||me.value;mo.value=d.mode||mo.value;dn.checked=!!d.dns}
    return [!d.engine&&note('warn','DPI motoru (goodbyedpi.exe) program klasöründeki "dpi" klasöründe bulunamadı.'),kv([['Durum',d.running?'Çalışıyor':d.on?'Açık, motor çalışmıyor':'Kapalı'],
      ['Yöntem',d.method],['Kapsam',d.mode=='tum'?'Tüm bağlantılar':d.mode=='discord'?'Yalnızca Discord':d.mode],['Güvenli DNS',d.dns],['Başlangıç',day(d.since)]])]};
  add(m,[h('h2','Discord erişimi'),h('p.mut','İnternet sağlayıcın Discord\'u DPI ile engelliyorsa GoodbyeDPI motoruyla trafiği düzenler; isteğe bağlı olarak güvenli DNS\'e geçer.'),st,
    h('div.row','Yöntem: ',me,'Kapsam: ',mo,h('label',dn,'Güvenli DNS (Cloudflare)')),
    h('div.row',btn('Aç',b=>sure('DPI aşma motoru başlatılacak'+(dn.checked?' ve DNS ayarı Cloudflare güvenli DNS\'e alınacak':'')+'. Devam edilsin mi?')
      .then(y=>y&&run(st,'dpi.on',{method:me.value,mode:mo.value,dns:dn.checked},view,b))),btn('Kapat',b=>run(st,'dpi.off',{},view,b),1),
      btn('Bağlantıyı test et',b=>run(o,'dpi.test',{},d=>note(d.ok?'ok':'bad',d.ok?`Discord'a ulaşıldı (${d.ms} ms).`:'Discord\'a ulaşılamadı: '+(d.error||'HTTP '+d.status)),b),1),
      btn('Discord\'u yeniden başlat',b=>run(o,'dpi.restartdiscord',{},d=>h('p.mut',d.restarted?'Discord yeniden başlatıldı.':'Discord bulunamadı.'),b),1)),o]);
  run(st,'dpi.status',{},view)}

function clean(m){const s=h('div'),o=h('div'),rp=h('div'),su=h('div'),so=h('div');
  const sizes=()=>run(s,'clean.sizes',{},d=>table(d.items,[['name','Tür'],[x=>x.mb+' MB','Boyut'],['files','Dosya'],[x=>btn('Temizle',b=>sure(`${x.name} temizlenecek (${x.mb} MB). Devam edilsin mi?`)
    .then(y=>y&&run(o,'clean.run',{kind:x.kind},d=>note('ok',`${d.freedMB} MB boşaldı · ${d.deleted} dosya silindi · ${d.skipped} dosya kullanımda olduğu için atlandı.`),b).then(sizes))),'']]));
  const rep=(k,t)=>btn(t,b=>sure(t+' başlatılsın mı? Yarım saate kadar sürebilir.').then(y=>y&&run(rp,'repair.run',{kind:k},
    d=>[note(d.ok?'ok':'bad',d.ok?'Onarım tamamlandı.':'Onarım hatayla bitti (çıkış kodu '+d.exit+').'),d.output&&h('pre',d.output)],b)),1);
  const start=()=>run(su,'startup.list',{},d=>table(d.items,[['name','Program'],[x=>h('small',x.command),'Komut'],[x=>x.enabled?'Açık':'Kapalı','Durum'],[x=>x.important?h('b.b-warn','Önemli'):'','']],x=>({value:x.key,disabled:!x.enabled})));
  add(m,[h('h2','Gereksiz dosyalar'),s,o,h('h2','Sistem onarımı'),h('div.row',rep('sfc','SFC taraması'),rep('dism','DISM onarımı')),rp,
    h('h2','Başlangıç programları'),su,h('div.row',btn('Seçilenleri devre dışı bırak',b=>sure('Seçilen programlar Windows açılışında başlamayacak. Geri almak için: Optimizasyon › Yapılan değişiklikler.',1)
      .then(y=>y&&run(so,'startup.disable',rpSkip(y,{keys:picked(su)}),d=>note(many(d.failed)?'warn':'ok','Devre dışı: '+(d.disabled.join(', ')||'yok')+(many(d.failed)?' · başarısız: '+many(d.failed):'')),b).then(start)))),so]);
  sizes();start()}

function apps(m){const l=h('div'),o=h('div'),p=h('div'),po=h('div'),adv=h('input',{type:'checkbox'});
  const load=()=>run(l,'debloat.list',{advanced:adv.checked},d=>table(d.apps,[['name','Uygulama'],[x=>x.safe?'Güvenle kaldırılabilir':h('span.b-warn','Bilerek seç'),'Not']],x=>({value:x.key})));
  adv.onchange=load;
  add(m,[h('h2','Hazır yüklü Windows uygulamaları'),h('label',adv,'Gelişmiş: kaldırılabilir tüm paketleri göster'),l,
    h('div.row',btn('Seçilenleri kaldır',b=>sure('Seçilen uygulamalar kaldırılacak. Geri almak için: Optimizasyon › Yapılan değişiklikler.',1)
      .then(y=>y&&run(o,'debloat.remove',rpSkip(y,{ids:picked(l)}),d=>[note(d.failed?'warn':'ok',`${d.ok} kaldırıldı, ${d.failed} başarısız.`),
        table(d.results,[['name','Uygulama'],[x=>x.ok?(x.restorable?'Kaldırıldı (geri alınabilir)':'Kaldırıldı'):x.error,'Sonuç']])],b).then(load)))),o,
    h('h2','Kurulu programlar'),po,p]);
  load();run(p,'apps.list',{},d=>table(d.programs,[['name','Program'],['publisher','Yayıncı'],['version','Sürüm'],[x=>x.mb==null?'—':x.mb+' MB','Boyut'],
    [x=>x.important?h('span.mut','Korunuyor'):btn('Kaldır',b=>sure(x.name+' kaldırılsın mı? Programın kendi kaldırıcısı açılacak.').then(y=>y&&run(po,'apps.uninstall',{key:x.key},d=>h('p.mut',d.name+' kaldırıcısı açıldı.'),b)),1),'']]))}

function disk(m){const d1=h('div'),o=h('div'),dr=h('div'),di=h('div'),lt=h('input',{value:'C',size:2,maxLength:1});
  const optm=(L,b)=>sure(`${L}: sürücüsü iyileştirilecek (SSD'de TRIM, HDD'de birleştirme). Devam edilsin mi?`).then(y=>y&&run(o,'disk.optimize',{letter:L},
    d=>note(d.ok?'ok':'bad',d.ok?'İyileştirme tamamlandı.':'İyileştirme başarısız (çıkış kodu '+d.exit+').'),b));
  const dv=()=>poll(dr,'drivers.status',drivers,d=>d.running);
  add(m,[h('h2','Disk sağlığı'),d1,h('div.row','Sürücü harfi: ',lt,btn('İyileştir',b=>optm(lt.value.toUpperCase(),b),1)),o,
    h('h2','Sürücüler'),h('div.row',btn('Sürücüleri tara',b=>run(dr,'drivers.scan',{},drivers,b).then(d=>d&&dv())),
      btn('Seçilenleri kur',b=>sure('Seçilen sürücüler Windows Update\'ten kurulacak.',1)
        .then(y=>y&&run(di,'drivers.install',{ids:picked(dr),restorePoint:!y.rp},()=>h('p.mut','Kurulum başladı.'),b).then(d=>d&&dv())),1)),di,dr]);
  run(d1,'disk.health',{},d=>[d.trim!=null&&h('p.mut',`TRIM: ${d.trim?'açık':'kapalı'} · ölçüm ${d.at}`),d.disks.length?d.disks.map(x=>dcard(x,optm)):h('p.mut','Disk bilgisi okunamadı.')]);dv()}
function dcard(x,optm){const s={Good:['ok','İyi'],Caution:['warn','Dikkat'],Bad:['bad','Kötü']}[x.status]||['info','Bilinmiyor'];
  return h('div.card',h('div.row',h('b',x.model||'Disk'),h('span.badge.b-'+s[0],s[1]),h('span.mut',`${x.kind} · ${x.sizeGB} GB`)),
    kv([x.temp!=null&&['Sıcaklık',Math.round(x.temp)+' °C'],x.life!=null&&['Kalan ömür','%'+x.life],x.writtenGB!=null&&['Yazılan veri',x.writtenGB+' GB'],
      x.powerOnHours>0&&['Çalışma süresi',x.powerOnHours+' saat'],x.firmware&&['Yazılım',x.firmware],x.serial&&['Seri no',x.serial]]),
    x.reasons&&x.reasons.length>0&&h('ul',x.reasons.map(r=>h('li.b-warn',r))),
    x.parts&&x.parts.length>0&&table(x.parts,[[p=>p.letter+':','Bölüm'],['label','Etiket'],['fs','Biçim'],[p=>`${p.freeGB} / ${p.totalGB} GB boş`,'Alan'],[p=>btn('İyileştir',b=>optm(p.letter,b),1),'']]))}
const drivers=d=>[d.running&&h('p',d.phase||'Çalışıyor…'),d.error&&note('bad',d.error),d.reboot&&note('warn','Kurulumu tamamlamak için bilgisayarı yeniden başlat.'),
  d.results&&table(Object.entries(d.results).map(([id,r])=>({id,...r})),[['id','Sürücü'],[r=>r.ok?'Tamam':'Hata','Durum'],['msg','Ayrıntı']]),
  h('h3','Sorunlu aygıtlar'),table(d.problems,[['name','Aygıt'],['cls','Sınıf'],['text','Sorun']],0,'Sorunlu aygıt yok.'),
  h('h3','Sürücü güncellemeleri'+(d.lastScan?' (son tarama '+day(d.lastScan)+')':'')),
  table(d.updates,[['title','Sürücü'],['maker','Üretici'],['date','Tarih'],[u=>u.mb+' MB','Boyut']],u=>({value:u.id,checked:true}),d.lastScan?'Güncelleme yok.':'Henüz tarama yapılmadı.')];

const FS={sirada:'Sırada',calisiyor:'Kuruluyor',tamam:'Tamam',hata:'Hata',kurulu:'Zaten kurulu',atlandi:'Atlandı'},FG={aio:'Oyunların istediği paketler',gpu:'Ekran kartı araçları',tools:'Yardımcı programlar'},fnames={};
function fmtS(m){const l=h('div'),o=h('div'),watch=()=>poll(o,'format.status',fjob,d=>d&&d.running);
  const load=(r,b)=>run(l,'format.list',{refresh:r},d=>{d.items.forEach(x=>fnames[x.id]=x.name);if(d.job)watch();
    return [!d.winget&&note('warn','winget (Uygulama Yükleyicisi) bulunamadı; çoğu program kurulamaz. Microsoft Store\'dan "Uygulama Yükleyicisi"ni kur.'),
      Object.keys(FG).map(g=>[h('h3',FG[g]),table(d.items.filter(x=>x.group==g),[[x=>[h('b',x.name),h('div.mut',x.desc)],'Program'],[x=>x.installed?'Kurulu':'Kurulu değil','Durum']],
        x=>({value:x.id,disabled:x.installed,checked:x.group=='gpu'&&x.gpu==d.gpu&&!x.installed}))])]},b);
  add(m,[h('h2','Format sonrası kurulum'),h('p.mut','Yeni kurulan Windows\'a oyunların istediği paketleri ve temel programları tek seferde kurar.'),
    h('div.row',btn('Seçilenleri kur',b=>sure('Seçilen programlar kurulacak. Devam edilsin mi?').then(y=>y&&run(o,'format.start',{ids:picked(l)},fjob,b).then(d=>d&&watch()))),
      btn('İptal',b=>run(o,'format.cancel',{},fjob,b),1),btn('Listeyi yenile',b=>load(true,b),1)),o,l]);
  load(false)}
function fjob(d){if(!d)return h('p.mut','Süren kurulum yok.');const n=d.ids.length,k=d.ids.filter(i=>!/sirada|calisiyor/.test(d.items[i].state)).length;
  return [h('p',d.running?`Kuruluyor… ${k} / ${n}`:'Kurulum bitti.'),bar(100*k/n),table(d.ids.map(i=>({n:fnames[i]||i,...d.items[i]})),[['n','Program'],[x=>FS[x.state]||x.state,'Durum'],['msg','Ayrıntı']]),
    d.reboot&&note('warn','Bazı kurulumlar için bilgisayarı yeniden başlat.'),d.zipNote&&note('info',d.zipNote)]}

function shots(m){const gi=h('input',{placeholder:'oyun kimliği (ör. steam730)',list:'gids',size:26}),dl=h('datalist',{id:'gids'}),de=h('input',{type:'number',value:5,min:1,max:30}),o=h('div'),l=h('div'),ed=h('div');
  call('games.list',{refresh:false}).then(d=>d.games.forEach(g=>dl.append(h('option',{value:g.id},g.name)))).catch(()=>{});
  const list=b=>run(l,'shots.list',{game:gi.value.trim()},a=>table(a,[[x=>x.id.split(':')[1],'Görsel'],[x=>x.src=='shared'?'Paylaşılan':'Senin','Kaynak'],[x=>x.hasMarks?'Var':'','İşaret'],
    [x=>[btn('Aç',()=>edit(ed,x.id),1),x.src=='user'&&btn('Paylaş',b=>run(ed,'shots.share',{id:x.id},d=>h('p.mut','Paylaşılan klasöre kopyalandı: '+d.path),b),1),
      x.src=='user'&&btn('Sil',b=>sure('Görsel silinsin mi?').then(y=>y&&run(ed,'shots.delete',{id:x.id},()=>h('p.mut','Silindi.'),b).then(()=>list())),1)],'']],0,'Bu oyun için görsel yok.'),b);
  const watch=()=>poll(o,'cap.status',d=>d.state=='waiting'?note('info',`${d.remaining} sn içinde oyunun ayar ekranına geç…`):d.state=='done'?(edit(ed,d.id,d.lines),note('ok','Görüntü yakalandı.')):
    d.state=='error'?note('bad',d.error):h('p.mut','Bekleyen yakalama yok.'),d=>d.state=='waiting');
  add(m,[h('h2','Oyun ayarı görselleri'),h('p.mut','Oyunun grafik ayarları ekranını yakalar; önemli ayarları görsel üstünde işaretleyip saklarsın.'),dl,
    h('div.row','Oyun: ',gi,'Bekleme (sn): ',de,btn('Yakala',b=>run(o,'cap.start',{game:gi.value.trim(),delay:+de.value},()=>h('p.mut','Bekleniyor…'),b).then(d=>d&&watch())),btn('Görselleri listele',list,1)),o,l,ed]);
  watch()}
// Mark editor: a click on the image adds a numbered mark with the typed note, stored as percentages.
function edit(ed,id,lines){run(ed,'shots.get',{id},d=>{const mk=(d.data&&d.data.marks)||[],tx=h('input',{placeholder:'İşaret notu (ör. Gölgeler: Düşük)',size:40}),img=h('img',{src:d.uri,alt:''}),box=h('div.shot',img),o=h('div'),ls=h('ol');
  const draw=()=>{box.querySelectorAll('.mark').forEach(e=>e.remove());mk.forEach((k,i)=>box.append(h('span.mark',{style:`left:${k.x}%;top:${k.y}%`,title:k.text||''},i+1)));
    ls.replaceChildren(...mk.map((k,i)=>h('li',(k.text||'(not yok)')+' ',btn('Kaldır',()=>{mk.splice(i,1);draw()},1))))};
  img.onclick=e=>{const r=img.getBoundingClientRect();mk.push({x:+(100*(e.clientX-r.left)/r.width).toFixed(2),y:+(100*(e.clientY-r.top)/r.height).toFixed(2),text:tx.value.trim()});tx.value='';draw()};
  draw();
  return [h('h3','İşaretler'),h('div.row',tx,btn('İşaretleri kaydet',b=>run(o,'shots.save',{id,data:{marks:mk}},()=>h('p.mut','Kaydedildi.'),b))),o,h('p.mut','Notu yaz, sonra görselde ayarın üstüne tıkla.'),box,ls,
    lines&&lines.length>0&&[h('h3','Görselde okunan yazılar'),h('ul',lines.map(x=>h('li',x.text)))]]})}

function lic(m,arg){const st=h('div'),o=h('div'),o2=h('div'),mc=h('div'),off=h('h2','İnternetsiz etkinleştirme'),K=()=>h('input',{placeholder:'FPSG-XXXXX-XXXXX-XXXXX',size:30}),k=K(),k2=K(),code=h('textarea',{placeholder:'Sana gönderilen onay kodunu buraya yapıştır'});
  const show=d=>note(d.active?'ok':'warn',d.active?'Premium etkin: '+d.key:'Premium etkin değil. Premium özellikler key ile açılır.'),done=d=>(put(st,show(d)),note('ok','Premium etkinleştirildi. Teşekkürler!'));
  add(m,[h('h2','Premium lisans'),st,h('div.row',k,btn('Etkinleştir',b=>run(o,'lic.activate',{key:k.value.trim()},done,b)),btn('dortanex.com',()=>web('https://dortanex.com',o),1)),o,
    off,h('p.mut','Lisans sunucusuna ulaşılamıyorsa bilgisayar kodunu ve key\'ini destek ekibine gönder; aldığın onay kodunu aşağıya yapıştır.'),mc,h('div.row',k2),code,
    h('div.row',btn('Onay koduyla etkinleştir',b=>run(o2,'lic.manual',{key:k2.value.trim(),code:code.value},done,b))),o2,
    h('h2','Lisansı kaldır'),h('div.row',btn('Bu bilgisayardan kaldır',b=>sure('Lisans bu bilgisayardan kaldırılsın mı? Key\'i başka bilgisayara taşımak için destekten taşıma iste.').then(y=>y&&run(st,'lic.remove',{},show,b)),1))]);
  run(st,'lic.status',{},show);run(mc,'lic.machine',{},d=>kv([['Bilgisayar kodu',h('code',d.machine)]]));if(arg=='off')setTimeout(()=>off.scrollIntoView(),50)}

function help(m){const u=h('div'),g=h('div'),a=h('div'),o=h('div'),kind=sel([['sorun','Sorun bildir'],['tasi','Key taşıma talebi']]),em=h('input',{type:'email',placeholder:'E-posta adresin',size:28}),
    or=h('input',{placeholder:'Sipariş no (varsa)'}),ky=h('input',{placeholder:'Key (taşıma için)',size:28}),nt=h('textarea',{placeholder:'Sorunu kısaca anlat'}),sy=h('input',{type:'checkbox',checked:true});
  add(m,[h('h2','Güncelleme'),u,h('div.row',btn('Güncellemeleri denetle',b=>run(u,'update.check',{force:true},upd,b),1)),g,h('h2','Duyurular'),a,
    h('h2','Destek'),h('div.row',kind,em,or,ky),nt,h('label',sy,'Sistem bilgisini ve son kayıtları ekle'),
    h('div.row',btn('Gönder',b=>run(o,'support.send',{kind:kind.value,email:em.value,note:nt.value,order:or.value,sys:sy.checked,key:ky.value},d=>note('ok',`Talebin alındı (no ${d.id}). E-posta adresine dönüş yapılacak.`),b)),
      btn('E-posta hazırla',b=>run(o,'support.mail',{kind:kind.value,key:ky.value,note:nt.value},d=>[note('info',d.opened?'E-posta uygulaman açıldı.':`E-posta uygulaması açılamadı; aşağıdaki metni ${d.mail} adresine gönder.`),
        kv([['Alıcı',d.mail],['Konu',d.subject],['Ek rapor',d.report]]),h('pre',d.body)],b),1)),o]);
  run(u,()=>updP||call('update.check'),0,upd);run(a,'duyuru.list',{},duyuru);
  run(g,'gate.state',{},d=>note(d.outdated?'bad':'ok',d.outdated?`Bu sürüm (${d.current}) artık desteklenmiyor; en az ${d.min} gerekli. Premium özellikler için güncelle.`:`Sürüm ${d.current} destekleniyor.`))}
function upd(d){const o=h('div');if(!d.ok)return note('warn',`Güncelleme denetlenemedi: ${d.error} (kurulu sürüm ${d.current})`);
  return d.newer?[note('prem',h('b','Yeni sürüm: '+d.latest),` (kurulu: ${d.current})`),d.notes&&h('pre',d.notes),
    h('div.row',btn('Şimdi güncelle',b=>sure('Güncelleme indirilip kurulacak; program kapanıp yeniden açılacak. Devam edilsin mi?').then(y=>y&&install(o,b)))),o]:note('ok',`Program güncel (${d.current}).`)}
// Shows update.state's progress text while update.install runs.
function install(o,b){let on=1;const tick=()=>on&&call('update.state').then(s=>on&&s.state&&put(o,h('p',s.state))).catch(()=>{}).finally(()=>on&&setTimeout(tick,800));
  tick();return run(o,'update.install',{},d=>note('ok',d.dry?`Deneme: ${d.version} indirildi ve doğrulandı.`:`Sürüm ${d.version} kuruluyor; program yeniden açılacak.`),b).finally(()=>on=0)}

// ---- start-up ----
async function start(){const n=$('#notes');LOGO?$('#logo').src=LOGO:$('#logo').remove();
  $('#nav').append(...Object.entries(S).map(([k,[t]])=>h('a',{'data-k':k,onclick:()=>go(k)},t)));
  $('#bar').addEventListener('mousedown',e=>{e.button==0&&!e.target.closest('button')&&call('win.drag').catch(()=>{})});
  $('#bmin').onclick=()=>call('win.min').catch(()=>{});$('#bclose').onclick=()=>call('win.close').catch(()=>{});
  ann=call('duyuru.list');updP=call('update.check');[ann,updP].forEach(p=>p.catch(()=>{}));go('home');
  try{const d=await call('app.init');$('#ver').textContent='v'+d.version;
    add($('#badges'),[h('span.badge.'+(d.admin?'b-ok':'b-warn'),d.admin?'Yönetici':'Yönetici değil'),d.steam&&h('span.badge','Steam')]);
    !d.genuine&&n.append(note('bad','Bu kopya resmî imzalı FPS GARAJI değil; Premium özellikler çalışmaz. Güvenli sürümü dortanex.com\'dan indir. ',btn('Siteyi aç',()=>web('https://dortanex.com'),1)));
    d.outdated&&n.append(note('warn','Bu sürüm artık desteklenmiyor; Premium özellikler için programı güncelle. ',btn('Güncellemeye git',()=>go('help'),1)));
    if(d.launch=='bakim')await dlg([h('h3','Aylık bakım zamanı'),h('p','Gereksiz dosyaları temizle, disk ve sürücü durumuna bak, güncellemeleri denetle.')],[['Sonra'],['Temizliğe git',()=>go('clean')]]);
  }catch(e){n.append(h('div'));err(n.lastChild,e)}
  updP.then(u=>u.newer&&n.append(note('prem',`Yeni sürüm hazır: ${u.latest}. `,btn('Güncellemeye git',()=>go('help'),1)))).catch(()=>{});
  try{if(!(await call('ui.flag')).hosgeldin){await dlg([h('h3','FPS GARAJI\'ye hoş geldin'),h('p','Soldaki menüden bir bölüm seç. Sistemde değişiklik yapan her işlemden önce onay istenir; yapılan değişiklikler Optimizasyon › Yapılan değişiklikler bölümünden geri alınabilir.')],[['Anladım',()=>1]]);
    await call('ui.setflag',{key:'hosgeldin',value:true})}}catch{}}
start();
